/*
 * Raised by ThrowIfFTDIIsNotOK for FT_DEVICE_NOT_FOUND; memory operation wrappers reconnect and
 * retry on it.
 */
namespace WelmeDor.Exceptions
{
	public partial class FTDICriticalException : FTDIException
	{
		public FTDICriticalException() : base() { }
		public FTDICriticalException(string message) : base(message) { }
		public FTDICriticalException(string message, Exception innerException) : base(message, innerException) { }
	}
}
