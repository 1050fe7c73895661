using WelmeDor.Exceptions;
using System.Timers;

namespace WelmeDor
{
	public class EthernetModule : Module
	{
		public EthernetModuleType EMType { get; init; }

		public string SerialNumber { get; init; }

		public EthernetModule(EthernetModuleType type, string sn, int mainVersion, int fullVersion, DateOnly date) : base(ModuleType.ETHERNET, mainVersion, fullVersion, date)
		{
			EMType = type;
			SerialNumber = sn;
		}

		public EthernetModule(byte[] serialData, byte[] versionData) : base(ModuleType.ETHERNET, ValidateMemoryNumber(versionData))
		{
			// Byte 6 of the serial data decides the type: 0x42 means MBLE, anything else means
			// GSM.
			EMType = Convert.ToByte(BitConverter.ToString(serialData).Split("-")[6], 16) == 0x42 ? EthernetModuleType.MBLE : EthernetModuleType.GSM;
			SerialNumber = BitConverter.ToString(serialData);

			if (Specification.EthernetBootMemoryRange == null)
			{
				throw new ArgumentNullException(nameof(versionData));
			}
		}

		private static byte[] ValidateMemoryNumber(byte[] versionData)
		{
			// The low bit of byte 2 must be set; that byte is then removed so the rest matches the
			// base version layout.
			if ((versionData.ElementAt(2) & 0b1) == 0)
				throw new UARTException("Ethernet module has one memory block, which must contain two blocks");

			var versionDataList = new List<byte>(versionData);
			versionDataList.RemoveAt(2);

			return versionDataList.ToArray();
		}
	}
}
