namespace WelmeDor
{
	public enum ModuleType : byte
	{
		/// <summary>
		/// These values are sent as the FROM byte of a frame.
		/// </summary>
		MAIN = 0x10, RS_485 = 0x20, BC01 = 0x30, ETHERNET = 0x46, MEASURE = 0xC0
	}
}
