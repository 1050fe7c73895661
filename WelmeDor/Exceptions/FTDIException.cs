/*
 * ThrowIfFTDIIsNotOK throws this for every non-OK status except FT_DEVICE_NOT_FOUND.
 */
namespace WelmeDor.Exceptions
{
	public class FTDIException : WelmeDorException
	{
		public FTDIException() : base() { }
		public FTDIException(string message) : base(message) { }
		public FTDIException(string message, Exception innerException) : base(message, innerException) { }
	}
}
