using Agilent.B1500.GpibInterface.ServiceInterface;

namespace Agilent.B1500.GpibInterface
{
	/// <summary>
	/// The interface settings of an operation: terminator, response timeout (ms), primary address
	/// and interface number. Each text is a literal or an expression in the script pool.
	/// </summary>
	public class InterfaceInfo
	{
		/// <summary>
		/// The stored settings; the defaults are literals that a new module can run with.
		/// </summary>
		public class InterfaceInformationSet
		{
			public TerminatorType Terminator = TerminatorType.EOI | TerminatorType.Newline;
			public string ResponseTimeout = "2000";
			public string PrimaryAddress = "1";
			public string InterfaceNumber = "0";

			internal InterfaceInformationSet Copy()
			{
				return (InterfaceInformationSet)MemberwiseClone();
			}
		}

		public InterfaceInfo()
		{
			this.interfaceInfoSet = new InterfaceInformationSet();
		}

		public InterfaceInformationSet InterfaceInfoSet
		{
			get { return this.interfaceInfoSet; }
			set { this.interfaceInfoSet = value; }
		}

		public TerminatorType Terminator
		{
			get { return this.interfaceInfoSet.Terminator; }
		}

		public string Timeout
		{
			get { return this.interfaceInfoSet.ResponseTimeout; }
		}

		public string Address
		{
			get { return this.interfaceInfoSet.PrimaryAddress; }
		}

		public string InterfaceNumber
		{
			get { return this.interfaceInfoSet.InterfaceNumber; }
		}

		public int TimeoutByVal
		{
			get { return GpibOperation.ToIntLiteral(Timeout); }
		}

		public int AddressByVal
		{
			get { return GpibOperation.ToIntLiteral(Address); }
		}

		public int InterfaceNumberByVal
		{
			get { return GpibOperation.ToIntLiteral(InterfaceNumber); }
		}

		internal InterfaceInfo Copy()
		{
			InterfaceInfo copy = new InterfaceInfo();
			copy.interfaceInfoSet = this.interfaceInfoSet.Copy();
			return copy;
		}

		private InterfaceInformationSet interfaceInfoSet;
	}
}
