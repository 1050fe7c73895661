using System;

namespace WelmeDor.Exceptions
{
    public class MultipleZenlaliaDevicesDetectedException : Exception
    {
        /// <summary>
        /// i is the number of devices detected and appears in the message.
        /// </summary>
        public MultipleZenlaliaDevicesDetectedException(int i) : base($"There is {i} connected to PC. Allowed only one device per time.") { }
    }
    public class FTDICriticalException : Exception
    {
        /// <summary>
        /// Raised whenever an FTDI driver call returns anything other than FT_OK.
        /// </summary>
        public FTDICriticalException(FTD2XX_NET.FTDI.FT_STATUS status) : base($"Crititcal FTDI ERROR: {status}") { }
    }
    public class ModuleNotFoundException : Exception
    {
        public ModuleNotFoundException(ModuleType type) : base($"Module {type} not found") { }
    }
    public class ZenlaliaDeviceNotFoundException : Exception
    {
        public ZenlaliaDeviceNotFoundException() : base("No CALBETIA device found") { }
    }
    public class WelmeDorException : Exception
    {
        public WelmeDorException(string operation, StatusCode statusCode) : base($"Error while {operation}: {statusCode}") { }
        public WelmeDorException(string message) : base(message) { }
    }
    /// <summary>
    /// Derives from WelmeDorException so that handlers catching the base type also catch power-down.
    /// </summary>
    public class ZenlaliaPowerDownException : WelmeDorException
    {
        public ZenlaliaPowerDownException() : base("Calbetia power down detected") { }
    }
    public class InvalidHexFileWelmeDorException : WelmeDorException
    {
        /// <summary>
        /// mark names the header line that failed to parse.
        /// </summary>
        public InvalidHexFileWelmeDorException(HexAbarMark mark) : base($"Broken or invalid {mark} line") { }
    }
}
