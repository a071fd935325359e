using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Agilent.B1500.GpibInterface
{
	/// <summary>
	/// Writes a string, formatted with its parameters, to the instrument.
	/// </summary>
	public class WriteOperation : GpibOperation
	{
		/// <summary>
		/// The write string is a composite format ("{0}") or an expression giving one; each
		/// parameter is an expression giving a number or a string, else its own text.
		/// </summary>
		public class WriteOperationSet
		{
			public string WriteString = string.Empty;
			public string[] WriteParameters = new string[0];

			internal WriteOperationSet Copy()
			{
				WriteOperationSet copy = (WriteOperationSet)MemberwiseClone();
				copy.WriteParameters = (string[])WriteParameters.Clone();
				return copy;
			}
		}

		public WriteOperation()
		{
			this.writeOpeSet = new WriteOperationSet();
		}

		public WriteOperationSet WriteOpeSet
		{
			get { return this.writeOpeSet; }
			set { this.writeOpeSet = value; }
		}

		public override string OperationName
		{
			get { return "Write"; }
		}

		public string WriteString
		{
			get { return this.writeOpeSet.WriteString; }
		}

		[XmlIgnore]
		public ReadOnlyCollection<string> WriteParameters
		{
			get { return new ReadOnlyCollection<string>(this.writeOpeSet.WriteParameters); }
		}

		public override GpibOperation Copy()
		{
			WriteOperation copy = (WriteOperation)base.Copy();
			copy.writeOpeSet = this.writeOpeSet.Copy();
			return copy;
		}

		private WriteOperationSet writeOpeSet;
	}
}
