/*
 * Declares a GPIB instrument session: configurable terminators and timeout, string writes, reads
 * and queries, status-byte polling, and bus commands for clear, trigger, go-to-local and local
 * lockout.
 */
namespace Agilent.B1500.GpibInterface
{
	using Agilent.B1500.GpibInterface.ServiceInterface;

	public interface IGpibProcessor
	{
		string ResourceName { get; }

		TerminatorType WriteTerminator { get; set; }
		TerminatorType ReadTerminator { get; set; }
		int Timeout { get; set; }

		string Status { get; }
		bool ReadTerminated { get; }

		void Write(string writeString);
		string Read();
		string Read(int count);
		int ReadStatusByte();
		void Clear();
		void AssertTrigger();
		void SendGoToLocal();
		void SendLocalLockout();
		string Query(string writeString);
		string Query(string writeString, int count);
	}
}
