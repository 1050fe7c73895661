/*
 * Thrown by the memory operation wrappers when a device reply times out.
 */
namespace WelmeDor.Exceptions
{
	public class ZenlaliaPowerDownException : WelmeDorException
	{
		public ZenlaliaPowerDownException() : base("Zenlalia device causes a power down") { }
	}
}
