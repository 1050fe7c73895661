/*
 * Defines the library's exceptions. Each one builds its message from its constructor argument: a
 * device count, an FTDI status, or an operation name with a device status code.
 */
using System;

namespace WelmeDor.Exceptions
{
    public class MultipleZenlaliaDevicesDetectedException : Exception
    {
        public MultipleZenlaliaDevicesDetectedException(int i) : base($"There is {i} connected to PC. Allowed only one device per time.") { }
    }
    public partial class FTDICriticalException
    {
        public FTDICriticalException(FTD2XX_NET.FTDI.FT_STATUS status) : base($"Crititcal FTDI ERROR: {status}") { }
    }
    public partial class WelmeDorException : Exception
    {
        /// <summary>
        /// The message names the operation that failed and the status code the device returned
        /// instead of the expected one.
        /// </summary>
        public WelmeDorException(string operation, StatusCode statusCode) : base($"Error while {operation}: {statusCode}") { }
    }
}
