/*
 * Exception carrying only a message; the Ethernet version-data check throws it.
 */
namespace WelmeDor.Exceptions
{
	public class UARTException : WelmeDorException
	{
		public UARTException(string message) : base(message)
		{
		}
	}
}
