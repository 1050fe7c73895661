/*
 * Selects the flash region a validate, erase or write step works on.
 */
namespace WelmeDor
{
	public enum MemoryArea
	{
		BOOTLOAD,
		BASE,
		ETHERNET_BOOT
	}
}
