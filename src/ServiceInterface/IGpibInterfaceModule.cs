namespace Agilent.B1500.GpibInterface.ServiceInterface
{
	/// <summary>
	/// The service interface of the GPIB I/O module. It marks the module for the host and declares
	/// no members of its own.
	/// </summary>
	public interface IGpibInterfaceModule
	{
	}
}
