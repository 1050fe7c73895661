using HexParser;

namespace WelmeDor
{
	public class HexFirmware
	{
		public string FileName { get; init; }
		public Module Module { get; init; }
		public MemoryStream Firmware { get; init; }

		public bool CheckModuleCompatibility(Module module)
		{
			// The firmware must match type, date and full version; the main version is not
			// compared.
			return Module.Type == module.Type &&
				   Module.Date == module.Date &&
				   Module.FullVersion == module.FullVersion;
		}

		public HexFirmware(Module module, MemoryStream firmware) {
			Module = module;
			Firmware = firmware;
		}
	}
}
