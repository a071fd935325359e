using System;
using System.Globalization;

namespace Agilent.B1500.GpibInterface
{
	/// <summary>
	/// The settings of one bus operation. This base class is the "no operation chosen" setting
	/// that a new module holds, and Run does nothing with it; each derived class is one operation.
	/// </summary>
	public class GpibOperation
	{
		/// <summary>
		/// The settings that every operation shares: the interface it talks through.
		/// </summary>
		public class GpibOperationSet
		{
			public InterfaceInfo InterfaceInfo = new InterfaceInfo();

			internal GpibOperationSet Copy()
			{
				GpibOperationSet copy = (GpibOperationSet)MemberwiseClone();
				copy.InterfaceInfo = InterfaceInfo.Copy();
				return copy;
			}
		}

		public GpibOperation()
		{
			this.gpibOpeSet = new GpibOperationSet();
		}

		public GpibOperationSet GpibOpeSet
		{
			get { return this.gpibOpeSet; }
			set { this.gpibOpeSet = value; }
		}

		public InterfaceInfo InterfaceInfo
		{
			get { return this.gpibOpeSet.InterfaceInfo; }
		}

		/// <summary>
		/// The short name that GetLineString shows; empty when no operation is chosen.
		/// </summary>
		public virtual string OperationName
		{
			get { return string.Empty; }
		}

		/// <summary>
		/// A deep copy of the same runtime type.
		/// </summary>
		public virtual GpibOperation Copy()
		{
			GpibOperation copy = (GpibOperation)MemberwiseClone();
			copy.gpibOpeSet = this.gpibOpeSet.Copy();
			return copy;
		}

		/// <summary>
		/// The value of a setting that is an integer literal; any other text throws
		/// InvalidOperationException, on which the module evaluates it as an expression.
		/// </summary>
		internal static int ToIntLiteral(string text)
		{
			int value;
			if (text == null || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
			{
				throw new InvalidOperationException();
			}
			return value;
		}

		private GpibOperationSet gpibOpeSet;
	}
}
