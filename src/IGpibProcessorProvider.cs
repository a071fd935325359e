/*
 * Defines a factory creating a GPIB session from interface number and primary address.
 */
namespace Agilent.B1500.GpibInterface
{
	public interface IGpibProcessorProvider
	{
		IGpibProcessor Create(int interfaceNumber, int primaryAddress);
	}
}
