// Stand-in for the host test program's data models and number formatting, written from what the
// GPIB I/O plug-in calls.
using System.Globalization;

namespace Agilent.B1500.DataModels
{
	/// <summary>
	/// A measured or computed number.
	/// </summary>
	public interface IQualifiedDouble
	{
		double Value { get; }
	}

	/// <summary>
	/// A number with no qualification.
	/// </summary>
	public class FullScaleQualifiedDouble : IQualifiedDouble
	{
		public FullScaleQualifiedDouble(double value)
		{
			this.value = value;
		}

		public double Value
		{
			get { return this.value; }
		}

		private readonly double value;
	}

	/// <summary>
	/// A list of vectors of numbers.
	/// </summary>
	public interface IQualifiedDoubleVectorCollection
	{
		int Count { get; }
		IQualifiedDouble[] this[int index] { get; }
	}

	public class QualifiedDoubleVectorCollection : IQualifiedDoubleVectorCollection
	{
		public QualifiedDoubleVectorCollection(IQualifiedDouble[][] vectors)
		{
			this.vectors = vectors;
		}

		public int Count
		{
			get { return this.vectors.Length; }
		}

		public IQualifiedDouble[] this[int index]
		{
			get { return this.vectors[index]; }
		}

		private readonly IQualifiedDouble[][] vectors;
	}
}

namespace Agilent.B1500.Nls
{
	/// <summary>
	/// Formats text for instruments.
	/// </summary>
	public static class Formatter
	{
		/// <summary>
		/// Composite formatting as string.Format does ("{0}" placeholders), with the invariant
		/// culture, so a number prints the same under any locale.
		/// </summary>
		public static string ToEngineeringFormatString(string format, object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}
	}
}
