using System;

namespace Agilent.B1500.GpibInterface.ServiceInterface
{
	/// <summary>
	/// The base of every error that the GPIB I/O module reports; a system error met during an
	/// operation is wrapped in one.
	/// </summary>
	public class GpibInterfaceException : Exception
	{
		public GpibInterfaceException()
		{
		}

		public GpibInterfaceException(Exception inner) : base((inner != null) ? inner.Message : null, inner)
		{
		}

		protected GpibInterfaceException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// A bus address that must not be used. The host masks an address with an instance, and that
	/// very instance is thrown when an operation uses the address.
	/// </summary>
	public class GpibAddressException : GpibInterfaceException
	{
		public GpibAddressException(int address) : base(@"GPIB address " + address + @" is masked.")
		{
			this.address = address;
		}

		public int Address
		{
			get { return this.address; }
		}

		private readonly int address;
	}

	/// <summary>
	/// The timeout setting is neither an integer literal nor an expression giving a number, or it
	/// is negative.
	/// </summary>
	public class InvalidTimeoutValueException : GpibInterfaceException
	{
		public InvalidTimeoutValueException() : base(@"Invalid timeout value.")
		{
		}

		public InvalidTimeoutValueException(Exception inner) : base(inner)
		{
		}
	}

	/// <summary>
	/// The primary address setting does not resolve to a number, or lies outside 0 to 30.
	/// </summary>
	public class InvalidGpibAddressValueException : GpibInterfaceException
	{
		public InvalidGpibAddressValueException() : base(@"Invalid GPIB address value.")
		{
		}

		public InvalidGpibAddressValueException(Exception inner) : base(inner)
		{
		}
	}

	/// <summary>
	/// The interface number setting does not resolve to a number, or is negative.
	/// </summary>
	public class InvalidGpibInterfaceNumberValueException : GpibInterfaceException
	{
		public InvalidGpibInterfaceNumberValueException() : base(@"Invalid GPIB interface number value.")
		{
		}

		public InvalidGpibInterfaceNumberValueException(Exception inner) : base(inner)
		{
		}
	}

	/// <summary>
	/// The value delimiter set holds characters that a number is made of, which would split numbers
	/// apart.
	/// </summary>
	public class InvalidDelimiterCharacterException : GpibInterfaceException
	{
		public InvalidDelimiterCharacterException() : base(@"Invalid delimiter character.")
		{
		}
	}

	/// <summary>
	/// The instrument did not answer within the timeout.
	/// </summary>
	public class GpibOperationTimeoutException : GpibInterfaceException
	{
		/// <param name="message">The I/O library's error text.</param>
		/// <param name="address">The resource name of the instrument.</param>
		public GpibOperationTimeoutException(string message, string address) : base(address + @": " + message)
		{
		}
	}

	/// <summary>
	/// The I/O library could not open a session to the resource.
	/// </summary>
	public class GpibResourceNotFoundException : GpibInterfaceException
	{
		/// <param name="message">The I/O library's error text.</param>
		/// <param name="address">The resource name that could not be opened.</param>
		public GpibResourceNotFoundException(string message, string address) : base(address + @": " + message)
		{
		}
	}

	/// <summary>
	/// No instrument I/O library is installed, so no bus operation can be carried out.
	/// </summary>
	public class IoLibraryNotInstalledException : GpibInterfaceException
	{
		public IoLibraryNotInstalledException() : base(@"The IO Libraries are not installed.")
		{
		}
	}
}
