/*
 * Thrown by firmware loading when a hex file lacks an ABAR marker or has an unparsable module
 * name.
 */
using HexParser;

namespace WelmeDor.Exceptions
{
	public class InvalidHexFileWelmeDorException : WelmeDorException
	{
		public InvalidHexFileWelmeDorException(HexAbarMark mark) : base($"Hex data file does not contain {mark}") { }

		public InvalidHexFileWelmeDorException(Exception innerException) : base("Invalid hex data file", innerException) { }
	}
}
