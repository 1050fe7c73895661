/*
 * Holds the Ethernet subtype and checks raw version data.
 */
using WelmeDor.Exceptions;
using System.Timers;

namespace WelmeDor
{
	public partial class EthernetModule
	{
		public EthernetModuleType EMType { get; init; }

		/// <summary>
		/// Needs bit 0 of the byte at index 2 set, then returns a copy without that byte.
		/// </summary>
		private static byte[] ValidateMemoryNumber(byte[] versionData)
		{
			if ((versionData.ElementAt(2) & 0b1) == 0)
				throw new UARTException("Ethernet module has one memory block, which must contain two blocks");

			var versionDataList = new List<byte>(versionData);
			versionDataList.RemoveAt(2);

			return versionDataList.ToArray();
		}
	}
}
