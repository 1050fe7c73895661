/*
 * FTDI exception with a fixed message saying the FTD2XX_NET library returned null.
 */
namespace WelmeDor.Exceptions
{
	public class FTDINullReferenceException : FTDIException
	{
		public FTDINullReferenceException() : base("FTD2XX_NET dll returned null") { }
		public FTDINullReferenceException(Exception innerException) : base("FTD2XX_NET dll returned null", innerException) { }
	}
}
