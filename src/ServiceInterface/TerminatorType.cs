using System;

namespace Agilent.B1500.GpibInterface.ServiceInterface
{
	/// <summary>
	/// How a message on the bus ends. Settings store it by name, so "EOI, Newline" must
	/// round-trip through ToString and Enum.Parse.
	/// </summary>
	[Flags]
	public enum TerminatorType
	{
		None = 0,
		/// <summary>
		/// The EOI line is asserted with the last byte.
		/// </summary>
		EOI = 1,
		/// <summary>
		/// The message ends with "\n".
		/// </summary>
		Newline = 2,
		/// <summary>
		/// The message ends with "\r\n".
		/// </summary>
		CRLF = 4,
	}
}
