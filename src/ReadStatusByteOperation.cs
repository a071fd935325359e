/*
 * Holds the settings of a status byte read. The only setting is the name of the script variable
 * that receives the byte, which is empty by default. It is kept in a nested set that Copy
 * duplicates, so a copied operation gets its own set.
 */
namespace Agilent.B1500.GpibInterface
{
	/// <summary>
	/// Reads the instrument's status byte (serial poll) into the named script variable.
	/// </summary>
	public class ReadStatusByteOperation : GpibOperation
	{
		public class ReadStatusByteOperationSet
		{
			public string StatusByteOutput = string.Empty;

			internal ReadStatusByteOperationSet Copy()
			{
				return (ReadStatusByteOperationSet)MemberwiseClone();
			}
		}

		public ReadStatusByteOperation()
		{
			this.readStatusByteOpeSet = new ReadStatusByteOperationSet();
		}

		public ReadStatusByteOperationSet ReadStatusByteOpeSet
		{
			get { return this.readStatusByteOpeSet; }
			set { this.readStatusByteOpeSet = value; }
		}

		public override string OperationName
		{
			get { return "Read status byte"; }
		}

		public string StatusByteOutput
		{
			get { return this.readStatusByteOpeSet.StatusByteOutput; }
		}

		public override GpibOperation Copy()
		{
			// The clone from base.Copy shares readStatusByteOpeSet with the original until it is
			// replaced here.
			ReadStatusByteOperation copy = (ReadStatusByteOperation)base.Copy();
			copy.readStatusByteOpeSet = this.readStatusByteOpeSet.Copy();
			return copy;
		}

		private ReadStatusByteOperationSet readStatusByteOpeSet;
	}
}
