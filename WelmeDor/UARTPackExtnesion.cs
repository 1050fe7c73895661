/*
 * Extension helpers that turn FTDI driver statuses into exceptions, compare a reply status with a
 * command's OK code, and give a fixed byte sequence per module type.
 */
using FTD2XX_NET;
using WelmeDor.Exceptions;

namespace WelmeDor
{
	public static partial class UARTPackExtnesion
	{
		public static void ThrowIfFTDIIsNotOK(this FTDI.FT_STATUS status)
		{
			// FT_OK maps to no exception; FT_DEVICE_NOT_FOUND is critical, so memory wrappers
			// reconnect and retry. Any other status throws FTDIException, with the status name as
			// the inner message.
			var results = status switch
			{
				FTDI.FT_STATUS.FT_OK => (DriverException: (Exception)null, IsCritical: false),
				FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND => (new WelmeDorException("Zenlalia device is disconnected"), true),
				_ => (new FTDIException("Zenlalia device connection error"), false)
			};

			if (results.DriverException != null)
			{
				if (results.IsCritical == true)
					throw new FTDICriticalException("Zenlalia device connection critical error", new Exception(status.ToString()));
				else
					throw new FTDIException("Zenlalia device connection error", new Exception(status.ToString()));
			}
		}

		/// <summary>
		/// The expected OK code is the command's own, from MatchOkCode(Command); for C_GETVER it is
		/// EA_VER, which maps to EA_OK.
		/// </summary>
		public static StatusCode MatchOkCode(this StatusCode status, Command command)
		{
			if (status == StatusCode.EA_INVALID_DATA)
				return StatusCode.EA_INVALID_DATA;

			// Returns EA_OK only when status equals the command's OK code; EA_INVALID_DATA and
			// every other code pass through unchanged.
			if( status != command.MatchOkCode())
				return status;

			return StatusCode.EA_OK;
		}

		public static byte[] GetModuleBytes(this ModuleType type)
		{
			// MEASURE and any other unlisted type throw WelmeDorException.
			return type switch
			{
				ModuleType.MAIN => new byte[] { 0x18, 0xC6, 0x02, 0x00 },
				ModuleType.RS_485 => new byte[] { 0x18, 0xC6, 0x0A, 0x00 },
				ModuleType.BC01 => new byte[] { 0x18, 0xC6, 0x0C, 0x00 },
				ModuleType.ETHERNET => new byte[] { 0x18, 0xC6, 0x0E, 0x00 },
				_ => throw new WelmeDorException("Unknown module type")
			};
		}
	}
}
