using WelmeDor.Exceptions;
using HexParser;

namespace WelmeDor
{
	public class Module
	{
		/// <summary>
		/// Type of the module 
		/// </summary>
		public ModuleType Type { get; private set; }
		/// <summary>
		/// Full version of the module
		/// </summary>
		public int FullVersion { get; private set; }
		/// <summary>
		/// Executable file version of the module
		/// </summary>
		public int MainVersion { get; private set; }
		/// <summary>
		/// Device specification
		/// </summary>
		public ModuleSpecification Specification { get; private set; }

		public Module (ModuleType type, byte[] versionData)
		{
			// 2171 / 8 is 271 in integer division, so version data must be exactly 271 bytes long.
			var byteLen = 2171 / 8;
			if (versionData.Length != byteLen)
				throw new UARTException($"UART response length is not equal expected response length ({byteLen})");

			Type = type;
			Specification = ModuleSpecifications.GetSpecification(type);
			var strArr = BitConverter.ToString(versionData).Split("-");
		
			// Versions are little-endian 16-bit values: bytes 3-4 hold the main version and bytes
			// 6-7 the full version.
			MainVersion = (Convert.ToByte(strArr[4], 16) << 8) + Convert.ToByte(strArr[3], 16);
			FullVersion = (Convert.ToByte(strArr[7], 16) << 8) + Convert.ToByte(strArr[6], 16);
		}

		public Module(ModuleType type, int mainVersion, int fullVersion)
		{
			Type = type;
			Specification = ModuleSpecifications.GetSpecification(type);
			FullVersion = fullVersion;
			MainVersion = mainVersion;
		}

		public Module(ModuleType type, int mainVersion, int fullVersion, DateOnly date) : this(type, mainVersion, fullVersion) { Date = date; }

		/// <summary>
		/// Modules built from device data keep this default date, and compatibility checks compare
		/// it with the date in the hex file.
		/// </summary>
		public DateOnly Date { get; } = DateOnly.Parse("06.03.2023");
	}
}
