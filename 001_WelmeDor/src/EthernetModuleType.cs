namespace WelmeDor
{
	public enum EthernetModuleType
	{
		/// <summary>
		/// Parsed by name from hex files.
		/// </summary>
		GSM = 0x01, MBLE = 0x02
	}
}
