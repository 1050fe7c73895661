/*
 * Command codes placed in the command byte of request frames. EC_VER is an alias with C_GETVER's
 * value, and C_DM_FIND is the only value above one byte.
 */
namespace WelmeDor
{
	public enum Command
	{
		//Common commands
		C_SERVREG = 0x08, C_TESTPRO = 0x1A, C_GETVER = 0xC6,
		
		//OTHER
		RAM_Read = 0x90, Change_Baud = 0x92, C_GETSN = 0xAF,

		//DM-01
		C_USGAIN = 0x30, C_PGA = 0x38, C_GCOEF = 0x40, C_SETHAND = 0x48, C_SETAUTO = 0x58, C_GETGCOEF = 0x6C, C_DM_FIND = 0x2060,

		//Flash memory programing commands
		EC_BOOT_IN = 0x82, EC_BOOT_OUT = 0x86, EC_BOOT_READ = 0x8A, EC_BOOT_ERASE = 0x8E, EC_BOOT_WRITE = 0x94, 
		EC_BOOT_SELECTBOOT = 0xD2, EC_BOOT_SOFT_RESET = 0xDE,


		EC_BOOTLOAD_ERASE = 0x96, EC_BOOTLOAD_WRITE = 0x98,
		EC_BOOT_COUNT = 0xF4,
		EC_VER = C_GETVER
	}
}
