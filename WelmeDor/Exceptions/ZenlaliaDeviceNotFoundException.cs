/*
 * Thrown by Connect when no FTDI device answers as the main module.
 */
namespace WelmeDor.Exceptions
{
	public class ZenlaliaDeviceNotFoundException : WelmeDorException
	{
		public ZenlaliaDeviceNotFoundException() : base("Zenlalia device is not found") { }
	}
}
