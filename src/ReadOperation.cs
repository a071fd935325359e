namespace Agilent.B1500.GpibInterface
{
	/// <summary>
	/// Reads from the instrument and stores what it read in the named script variables.
	/// </summary>
	public class ReadOperation : GpibOperation
	{
		/// <summary>
		/// Count is the number of bytes to read (0 reads everything) and Delimiter the characters
		/// that split the reply into values; each output is the name of a variable, or empty.
		/// </summary>
		public class ReadOperationSet
		{
			public string Count = "0";
			public string Delimiter = string.Empty;
			public string ReadCountOutput = string.Empty;
			public string ReadStringOutput = string.Empty;
			public string StringTerminatedOutput = string.Empty;
			public string ReadValueOutput = string.Empty;
			public string ReadValuesOutput = string.Empty;
			public string ValueCountOutput = string.Empty;
			public string PrefixStringOutput = string.Empty;
			public string PostfixStringOutput = string.Empty;

			internal ReadOperationSet Copy()
			{
				return (ReadOperationSet)MemberwiseClone();
			}
		}

		public ReadOperation()
		{
			this.readOpeSet = new ReadOperationSet();
		}

		public ReadOperationSet ReadOpeSet
		{
			get { return this.readOpeSet; }
			set { this.readOpeSet = value; }
		}

		public override string OperationName
		{
			get { return "Read"; }
		}

		public string Count
		{
			get { return this.readOpeSet.Count; }
		}

		public int CountByVal
		{
			get { return ToIntLiteral(this.readOpeSet.Count); }
		}

		public string Delimiter
		{
			get { return this.readOpeSet.Delimiter; }
		}

		public string ReadCountOutput
		{
			get { return this.readOpeSet.ReadCountOutput; }
		}

		public string ReadStringOutput
		{
			get { return this.readOpeSet.ReadStringOutput; }
		}

		public string StringTerminatedOutput
		{
			get { return this.readOpeSet.StringTerminatedOutput; }
		}

		public string ReadValueOutput
		{
			get { return this.readOpeSet.ReadValueOutput; }
		}

		public string ReadValuesOutput
		{
			get { return this.readOpeSet.ReadValuesOutput; }
		}

		public string ValueCountOutput
		{
			get { return this.readOpeSet.ValueCountOutput; }
		}

		public string PrefixStringOutput
		{
			get { return this.readOpeSet.PrefixStringOutput; }
		}

		public string PostfixStringOutput
		{
			get { return this.readOpeSet.PostfixStringOutput; }
		}

		public override GpibOperation Copy()
		{
			ReadOperation copy = (ReadOperation)base.Copy();
			copy.readOpeSet = this.readOpeSet.Copy();
			return copy;
		}

		private ReadOperationSet readOpeSet;
	}
}
