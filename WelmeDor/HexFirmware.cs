/*
 * Pairs a firmware file name with the module it targets.
 */
using HexParser;

namespace WelmeDor
{
	public partial class HexFirmware
	{
		public string FileName { get; init; }
		public Module Module { get; init; }
	}
}
