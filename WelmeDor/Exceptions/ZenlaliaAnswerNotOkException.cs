/*
 * Exception that can carry a received StatusCode; ActualResponse is set only by the two-argument
 * constructor and otherwise stays default.
 */
namespace WelmeDor.Exceptions
{
	public class ZenlaliaAnswerNotOkException : WelmeDorException
	{
		public StatusCode ActualResponse { get; private set; }

		public ZenlaliaAnswerNotOkException(string message) : base(message) { }
		public ZenlaliaAnswerNotOkException(string message, StatusCode actualResponse) : base(message)
		{
			ActualResponse = actualResponse;
		}
		public ZenlaliaAnswerNotOkException(string message, Exception innerException) : base(message, innerException) { }
	}
}
