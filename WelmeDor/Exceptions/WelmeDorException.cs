/*
 * Every other exception in this namespace derives from it, directly or through FTDIException.
 */
namespace WelmeDor.Exceptions
{
	public partial class WelmeDorException : Exception
	{
		public WelmeDorException() : base() { }
		public WelmeDorException(string message) : base(message) { }
		public WelmeDorException(string message, Exception innerException) : base(message, innerException) { }
	}
}
