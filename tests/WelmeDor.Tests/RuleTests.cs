/*
 * Checks rules of the WelmeDor library with no simulated device plugged in. Each test pairs
 * accepted and refused cases, so both sides of every rule are pinned.
 */
using FTD2XX_NET;
using WelmeDor.Exceptions;

namespace WelmeDor.Tests;

/// <summary>
/// The rules that the jobs rest on: firmware matching, status codes, align data and BCD replies.
/// </summary>
public class RuleTests
{
	static readonly DateOnly Day = new(2024, 1, 1);

	[Fact]
	public void Firmware_fits_main_by_minor_others_by_major_and_ethernet_by_subtype()
	{
		var main = new HexFirmware(new Module(ModuleType.MAIN, 2, 5, Day), null);
		// MAIN firmware 2.5 fits a MAIN 1.5 module dated a year later, so neither the major number
		// nor the date decides; a minor number of 6 against 5 is refused.
		Assert.True(main.CheckModuleCompatibility(new Module(ModuleType.MAIN, 1, 5, Day.AddYears(1))));
		Assert.False(main.CheckModuleCompatibility(new Module(ModuleType.MAIN, 2, 6, Day)));

		var measure = new HexFirmware(new Module(ModuleType.MEASURE, 2, 1, Day), null);
		// MEASURE matches by major number: 2.1 fits 2.9 but not 1.1, and another module type is
		// refused even with the same numbers.
		Assert.True(measure.CheckModuleCompatibility(new Module(ModuleType.MEASURE, 2, 9, Day)));
		Assert.False(measure.CheckModuleCompatibility(new Module(ModuleType.MEASURE, 1, 1, Day)));
		Assert.False(measure.CheckModuleCompatibility(new Module(ModuleType.BC01, 2, 1, Day)));

		var ethernet = new HexFirmware(new EthernetModule(EthernetModuleType.EF, null, 3, 0, Day), null);
		// The EF subtype must match, while the second argument (null against "1") and the minor
		// number may differ.
		Assert.True(ethernet.CheckModuleCompatibility(new EthernetModule(EthernetModuleType.EF, "1", 3, 7, Day)));
		Assert.False(ethernet.CheckModuleCompatibility(new EthernetModule(EthernetModuleType.EC, "1", 3, 0, Day)));
	}

	[Fact]
	public void Each_command_has_its_own_ok_status()
	{
		// Each command has its own ok status, and a command without one, such as EC_BOOT_COUNT,
		// throws NotImplementedException.
		Assert.Equal(StatusCode.EA_VER, Command.C_GETVER.MatchOkCode());
		Assert.Equal(StatusCode.A_SN, Command.C_GETSN.MatchOkCode());
		Assert.Equal(StatusCode.EA_BOOT_READ, Command.EC_BOOT_READ.MatchOkCode());
		Assert.Equal(StatusCode.EA_BOOTLOAD_ERASE, Command.EC_BOOTLOAD_ERASE.MatchOkCode());
		Assert.Equal(StatusCode.EA_OK, Command.C_DM_FIND.MatchOkCode());
		Assert.Throws<NotImplementedException>(() => Command.EC_BOOT_COUNT.MatchOkCode());
		// Set against its command, a command's ok code maps to EA_OK, while EA_ERR stays EA_ERR.
		Assert.Equal(StatusCode.EA_OK, StatusCode.EA_VER.MatchOkCode(Command.C_GETVER));
		Assert.Equal(StatusCode.EA_ERR, StatusCode.EA_ERR.MatchOkCode(Command.C_GETVER));

		// For C_GETVER, EA_VER passes, yet the generic EA_OK throws, because only the command's
		// own ok code counts.
		StatusCode.EA_VER.ThrowIfZenlaliaIsNotOK("read version", Command.C_GETVER);
		Assert.Throws<WelmeDorException>(() => StatusCode.EA_OK.ThrowIfZenlaliaIsNotOK("read version", Command.C_GETVER));
		Assert.Throws<WelmeDorException>(() => StatusCode.EA_ERR.ThrowIfZenlaliaIsNotOK("write", Command.EC_BOOT_WRITE));
	}

	[Fact]
	public void Only_a_lost_device_is_a_critical_driver_error()
	{
		// FT_OK passes, only FT_DEVICE_NOT_FOUND raises the critical exception, and
		// FT_DEVICE_NOT_OPENED raises the base FTDIException.
		FTDI.FT_STATUS.FT_OK.ThrowIfFTDIIsNotOK();
		Assert.Throws<FTDICriticalException>(() => FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND.ThrowIfFTDIIsNotOK());
		var error = Assert.Throws<FTDIException>(() => FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED.ThrowIfFTDIIsNotOK());
		Assert.IsNotType<FTDICriticalException>(error);
	}

	[Fact]
	public void Align_data_goes_to_ethernet_ec_and_measuring_boards_above_1()
	{
		// Align data is a single item for an EC ethernet module and for a measuring board of major
		// 2, and null for EF, a 1.x measuring board and MAIN.
		Assert.Single(new EthernetModule(EthernetModuleType.EC, "1", 3, 0, Day).GetAlignData());
		Assert.Null(new EthernetModule(EthernetModuleType.EF, "1", 3, 0, Day).GetAlignData());
		Assert.Single(new Module(ModuleType.MEASURE, 2, 0, Day).GetAlignData());
		Assert.Null(new Module(ModuleType.MEASURE, 1, 0, Day).GetAlignData());
		Assert.Null(new Module(ModuleType.MAIN, 1, 0, Day).GetAlignData());

		// ETHERNET has four fixed module bytes, while MEASURE has none and throws.
		Assert.Equal([0x18, 0xC6, 0x0E, 0x00], ModuleType.ETHERNET.GetModuleBytes());
		Assert.Throws<WelmeDorException>(() => ModuleType.MEASURE.GetModuleBytes());
	}

	[Fact]
	public void Version_and_serial_replies_are_bcd()
	{
		// Read as BCD, version bytes 12 34 28 02 24 give 12.34 dated 2024-02-28, and the serial
		// bytes 00 98 76 54 give "987654".
		var main = new SerialNumberModule(ModuleType.MAIN, [0x00, 0x98, 0x76, 0x54], [0x12, 0x34, 0x28, 0x02, 0x24]);
		Assert.Equal((12, 34, new DateOnly(2024, 2, 28), "987654"), (main.MajorVersion, main.MinorVersion, main.FirmwareDate, main.SerialNumber));

		// A sixth version byte of 01 gives EC, and five bytes give EF.
		Assert.Equal(EthernetModuleType.EC, new EthernetModule([0x00, 0x01, 0x02, 0x03], [0x03, 0x02, 0x01, 0x02, 0x25, 0x01]).EthernetModuleType);
		Assert.Equal(EthernetModuleType.EF, new EthernetModule([0x00, 0x01, 0x02, 0x03], [0x03, 0x02, 0x01, 0x02, 0x25]).EthernetModuleType);
	}
}
