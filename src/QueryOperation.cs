/*
 * Holds the settings of a query step, which is a formatted write followed by a read. Its settings
 * set extends ReadOperationSet, so it takes the count, delimiter and output variable names from
 * the read settings. It adds the write string, the parameters and separate write and read
 * terminators, and the properties only expose that set. Copy duplicates both the interface
 * settings and the query settings.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Agilent.B1500.GpibInterface.ServiceInterface;

namespace Agilent.B1500.GpibInterface
{
	/// <summary>
	/// Writes and then reads in one session, with its own write and read terminators, and stores
	/// what it read as ReadOperation does. It derives from neither WriteOperation nor
	/// ReadOperation, since the module tests for those first.
	/// </summary>
	public class QueryOperation : GpibOperation
	{
		/// <summary>
		/// The read settings of ReadOperation, with the write string, its parameters and the two
		/// terminators.
		/// </summary>
		public class QueryOperationSet : ReadOperation.ReadOperationSet
		{
			public string WriteString = string.Empty;
			public string[] WriteParameters = new string[0];
			public TerminatorType WriteTerminator = TerminatorType.EOI | TerminatorType.Newline;
			public TerminatorType ReadTerminator = TerminatorType.EOI | TerminatorType.Newline;

			/// <summary>
			/// Hides the base Copy so that the result keeps the QueryOperationSet type.
			/// MemberwiseClone also copies the inherited read fields, and only the array needs its
			/// own clone, since the other fields are enums or immutable strings.
			/// </summary>
			internal new QueryOperationSet Copy()
			{
				QueryOperationSet copy = (QueryOperationSet)MemberwiseClone();
				copy.WriteParameters = (string[])WriteParameters.Clone();
				return copy;
			}
		}

		public QueryOperation()
		{
			this.queryOpeSet = new QueryOperationSet();
		}

		public QueryOperationSet QueryOpeSet
		{
			get { return this.queryOpeSet; }
			set { this.queryOpeSet = value; }
		}

		public override string OperationName
		{
			get { return "Query"; }
		}

		public string WriteString
		{
			get { return this.queryOpeSet.WriteString; }
		}

		[XmlIgnore]
		public ReadOnlyCollection<string> WriteParameters
		{
			// Wraps the stored array without copying it, and XmlIgnore keeps it out of
			// serialization; the parameters are saved through QueryOpeSet.
			get { return new ReadOnlyCollection<string>(this.queryOpeSet.WriteParameters); }
		}

		public TerminatorType WriteTerminator
		{
			get { return this.queryOpeSet.WriteTerminator; }
		}

		public TerminatorType ReadTerminator
		{
			get { return this.queryOpeSet.ReadTerminator; }
		}

		public string Count
		{
			get { return this.queryOpeSet.Count; }
		}

		public int CountByVal
		{
			// Gives a number only when Count is an integer literal: "16" gives 16, while a
			// variable name throws InvalidOperationException.
			get { return ToIntLiteral(this.queryOpeSet.Count); }
		}

		public string Delimiter
		{
			get { return this.queryOpeSet.Delimiter; }
		}

		public string ReadCountOutput
		{
			get { return this.queryOpeSet.ReadCountOutput; }
		}

		public string ReadStringOutput
		{
			get { return this.queryOpeSet.ReadStringOutput; }
		}

		public string StringTerminatedOutput
		{
			get { return this.queryOpeSet.StringTerminatedOutput; }
		}

		public string ReadValueOutput
		{
			get { return this.queryOpeSet.ReadValueOutput; }
		}

		public string ReadValuesOutput
		{
			get { return this.queryOpeSet.ReadValuesOutput; }
		}

		public string ValueCountOutput
		{
			get { return this.queryOpeSet.ValueCountOutput; }
		}

		public string PrefixStringOutput
		{
			get { return this.queryOpeSet.PrefixStringOutput; }
		}

		public string PostfixStringOutput
		{
			get { return this.queryOpeSet.PostfixStringOutput; }
		}

		public override GpibOperation Copy()
		{
			// base.Copy clones this whole object, so the cast holds, but the clone still shares
			// queryOpeSet until the next line replaces it.
			QueryOperation copy = (QueryOperation)base.Copy();
			copy.queryOpeSet = this.queryOpeSet.Copy();
			return copy;
		}

		private QueryOperationSet queryOpeSet;
	}
}
