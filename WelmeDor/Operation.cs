/*
 * Frame byte values and operation tags; unnumbered members continue from TO_MODULE, so
 * WRITE_BOOTLOAD through ERASE_ETHERNETBOOT are 0xA3 to 0xA9.
 */
namespace WelmeDor
{
	public enum Operation
	{
		VALIDATE_BASE = 0, VALIDATE_ETHERNETBOOT = 1,

		MODULE_DATA_IN = 0xAA, TO_DM = 0xA1, TO_MODULE = 0xA2,

		WRITE_BOOTLOAD, ERASE_BOOTLOAD, VALIDATE_BOOTLOAD, 
		WRITE_BASE, ERASE_BASE, 
		WRITE_ETHERNETBOOT, ERASE_ETHERNETBOOT,
		
	}
}
