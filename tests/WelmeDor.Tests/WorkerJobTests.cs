using WelmeDor.Exceptions;

namespace WelmeDor.Tests;

/// <summary>
/// Each job through ZenlaliaWorker's own public calls, against the FTDI stand-in's simulated device.
/// </summary>
[Collection("worker")]
public class WorkerJobTests
{
	[Fact]
	public void Scan_lists_the_fitted_modules_with_version_date_and_serial()
	{
		// Device.Standard lists MAIN, MEASURE and ETHERNET, and the scan keeps that order.
		var modules = Device.Plug().Modules.ToList();

		Assert.Equal([ModuleType.MAIN, ModuleType.MEASURE, ModuleType.ETHERNET], modules.Select(m => m.Type));
		var main = Assert.IsType<SerialNumberModule>(modules[0]);
		// MAIN's version bytes 01 05 06 03 23 give 1.5 of 2023-03-06, and the serial bytes 00 12
		// 34 56 give "123456".
		Assert.Equal((1, 5, new DateOnly(2023, 3, 6), "123456"), (main.MajorVersion, main.MinorVersion, main.FirmwareDate, main.SerialNumber));
		Assert.Equal((2, 1), (modules[1].MajorVersion, modules[1].MinorVersion));
		var ethernet = Assert.IsType<EthernetModule>(modules[2]);
		// ETHERNET's sixth version byte is 00, which gives the EF subtype.
		Assert.Equal((3, 2, EthernetModuleType.EF), (ethernet.MajorVersion, ethernet.MinorVersion, ethernet.EthernetModuleType));
	}

	[Fact]
	public void Scan_without_a_device_throws_not_found()
	{
		var worker = Device.Plug();
		// With the device file deleted, enumerating Modules reads the device again and throws.
		Device.Unplug();

		Assert.Throws<ZenlaliaDeviceNotFoundException>(() => worker.Modules.ToList());
	}

	[Fact]
	public void Load_matches_firmwares_to_modules_and_refuses_broken_packages()
	{
		var worker = Device.Plug();
		worker.LoadFirmwaresFromFile(Device.Package(("main.hex", Device.MainHex(1)), ("eth.hex", Device.EthernetHex(2))));

		// Matching goes per module in scan order: MAIN and ETHERNET get firmware, and MEASURE gets
		// none.
		Assert.Equal([true, false, true], worker.Modules.Select(m => worker.Firmwares.Any(f => f.CheckModuleCompatibility(m))));

		// Each broken package drops or changes one ;ABAR_ header line, and the exception message
		// names that header.
		var noModule = Device.Package(("main.hex", Device.MainHex(1).Replace(";ABAR_MODULE MAIN\n", "")));
		var error = Assert.Throws<InvalidHexFileWelmeDorException>(() => worker.LoadFirmwaresFromFile(noModule));
		Assert.Contains("ABAR_MODULE", error.Message);
		var unknownModule = Device.Package(("main.hex", Device.MainHex(1).Replace("MAIN", "CPU")));
		Assert.Contains("ABAR_MODULE", Assert.Throws<InvalidHexFileWelmeDorException>(() => worker.LoadFirmwaresFromFile(unknownModule)).Message);
		var noDate = Device.Package(("main.hex", Device.MainHex(1).Replace(";ABAR_DATE", ";X")));
		Assert.Contains("ABAR_DATE", Assert.Throws<InvalidHexFileWelmeDorException>(() => worker.LoadFirmwaresFromFile(noDate)).Message);
		// The .rar path is refused by its extension alone, since no such file was ever created.
		Assert.Equal("Unknown file extension", Assert.Throws<Exception>(() => worker.LoadFirmwaresFromFile(noModule + ".rar")).Message);
	}

	[Fact]
	public void Write_then_validate_main_and_ethernet()
	{
		var worker = Device.Plug();
		worker.LoadFirmwaresFromFile(Device.Package(("main.hex", Device.MainHex(3)), ("eth.hex", Device.EthernetHex(4))));
		var operations = new List<Operation>();
		// Records each operation in the order the worker starts it.
		ZenlaliaWorker.OperationStartedHandler started = (operation, type) => operations.Add(operation);
		worker.OperationStartedEvent += started;

		// Writing MAIN erases and writes the base area, then the bootloader; ETHERNET adds its
		// ethernet boot area between the two, as the expected list shows.
		worker.WriteBaseMemory(ModuleType.MAIN);
		worker.WriteBaseMemory(ModuleType.ETHERNET);

		// Validation reads back the base area of both modules and, for ETHERNET, the ethernet boot
		// area too; the bootloader is not validated.
		Assert.True(worker.ValidateBaseMemory(ModuleType.MAIN));
		Assert.True(worker.ValidateBaseMemory(ModuleType.ETHERNET));
		worker.OperationStartedEvent -= started;
		Assert.Equal([Operation.ERASE_BASE, Operation.WRITE_BASE, Operation.ERASE_BOOTLOAD, Operation.WRITE_BOOTLOAD,
			Operation.ERASE_BASE, Operation.WRITE_BASE, Operation.ERASE_ETHERNETBOOT, Operation.WRITE_ETHERNETBOOT, Operation.ERASE_BOOTLOAD, Operation.WRITE_BOOTLOAD,
			Operation.VALIDATE_BASE, Operation.VALIDATE_BASE, Operation.VALIDATE_ETHERNETBOOT], operations);
	}

	[Fact]
	public void Validate_fails_on_another_image_and_without_module_or_firmware()
	{
		var worker = Device.Plug();
		// BC01 is not in the device file, so there is no module to validate.
		Assert.Throws<ModuleNotFoundException>(() => worker.ValidateBaseMemory(ModuleType.BC01));
		worker.LoadFirmwaresFromFile(Device.Package(("main.hex", Device.MainHex(5, "1 5"))));
		// ETHERNET is fitted, but the package holds only MAIN firmware, so both validate and write
		// refuse it.
		Assert.Throws<WelmeDorException>(() => worker.ValidateBaseMemory(ModuleType.ETHERNET));
		Assert.Throws<WelmeDorException>(() => worker.WriteBaseMemory(ModuleType.ETHERNET));

		// Seed 5 was never written: the flash holds another image of the same version.
		Assert.False(worker.ValidateBaseMemory(ModuleType.MAIN));
	}

	[Fact]
	public void A_module_that_stops_answering_ends_validation_and_the_next_scan_reads_the_device_again()
	{
		var worker = Device.Plug();
		worker.LoadFirmwaresFromFile(Device.Package(("eth.hex", Device.EthernetHex(2))));
		// The file is rewritten with BC01 in place of ETHERNET while the device stays plugged, so
		// the stub drops frames addressed to the ethernet module and it stops answering.
		File.WriteAllText(Device.Path, Device.Standard.Replace("ETHERNET", "BC01"));

		// A module that gives no reply during validation ends in ZenlaliaPowerDownException.
		Assert.Throws<ZenlaliaPowerDownException>(() => worker.ValidateBaseMemory(ModuleType.ETHERNET));
		// The next enumeration reads the device again and lists BC01 where ETHERNET was.
		Assert.Equal([ModuleType.MAIN, ModuleType.MEASURE, ModuleType.BC01], worker.Modules.Select(m => m.Type));
	}

	[Fact]
	public void Validate_of_a_measuring_board_1x_reads_the_16_bit_image()
	{
		// Turns the measuring board into version 1.7.
		var worker = Device.Plug(Device.Standard.Replace("MEASURE  version 02 01", "MEASURE  version 01 07"));
		var erased = Enumerable.Repeat((byte)0xFF, 3000).ToArray();

		// No test writes the measuring board, so its flash reads back erased.
		worker.LoadFirmwaresFromFile(Device.Package(("m.hex", Device.Hex("MEASURE", "1 2", "01 01 2024", (0x0, erased)))));
		// An image of 3000 bytes of 0xFF matches the never-written flash.
		Assert.True(worker.ValidateBaseMemory(ModuleType.MEASURE));
		// Adding 16 random bytes at 0xF000 makes the image differ from the erased flash, so this
		// comparison reaches that address.
		worker.LoadFirmwaresFromFile(Device.Package(("m.hex", Device.Hex("MEASURE", "1 2", "01 01 2024", (0x0, erased), (0xF000, Device.Image(16, 6))))));
		Assert.False(worker.ValidateBaseMemory(ModuleType.MEASURE));
	}

	[Fact]
	public void Unplugging_the_idle_device_raises_connection_lost()
	{
		var worker = Device.Plug();
		// A validation or write that fails does not keep the worker from watching the device.
		Assert.Throws<ModuleNotFoundException>(() => worker.ValidateBaseMemory(ModuleType.BC01));
		Assert.Throws<ModuleNotFoundException>(() => worker.WriteBaseMemory(ModuleType.BC01));
		var reasons = new List<ZenlaliaWorker.ConnectionLostReason>();
		Action<ZenlaliaWorker.ConnectionLostReason> lost = reasons.Add;
		worker.ConnectionLostEvent += lost;

		// Unplug waits up to a second for the event, and exactly one USB_DETACHED reason is
		// expected.
		Assert.True(Device.Unplug());
		worker.ConnectionLostEvent -= lost;
		Assert.Equal([ZenlaliaWorker.ConnectionLostReason.USB_DETACHED], reasons);
	}

	[Fact]
	public async Task Write_waits_for_an_unplugged_device_and_goes_on()
	{
		var worker = Device.Plug();
		var path = Device.Path;
		worker.LoadFirmwaresFromFile(Device.Package(("main.hex", Device.MainHex(8)), ("eth.hex", Device.EthernetHex(9))));
		var lost = new ManualResetEventSlim();
		var unplugged = false;
		// Deletes the device file once, when the base write reports progress step 2, so the device
		// vanishes mid-write.
		ZenlaliaWorker.DataTransmitProgressHandler progress = (operation, current, max) =>
		{
			if (operation == Operation.WRITE_BASE && current == 2 && !unplugged)
			{
				unplugged = true;
				File.Delete(path);
			}
		};
		Action<ZenlaliaWorker.ConnectionLostReason> onLost = r => lost.Set();
		worker.DataTransmitProgressEvent += progress;
		worker.ConnectionLostEvent += onLost;

		var write = Task.Run(() => worker.WriteBaseMemory(ModuleType.MAIN));
		// The worker must report the loss within ten seconds.
		Assert.True(lost.Wait(10000));
		Thread.Sleep(1000);
		// A second later the write is still running: it waits for the device instead of failing.
		Assert.False(write.IsCompleted);
		// Rewriting the same path plugs the device back, after which the write completes.
		File.WriteAllText(path, Device.Standard);
		await write;
		worker.DataTransmitProgressEvent -= progress;
		worker.ConnectionLostEvent -= onLost;

		// The interrupted write still leaves the whole MAIN image in flash.
		Assert.True(worker.ValidateBaseMemory(ModuleType.MAIN));
	}

	[Fact]
	public void Waiting_for_the_device_times_out()
	{
		var worker = Device.Plug();
		Device.Unplug();

		// With no device file, the wait gives up and throws.
		Assert.Throws<WelmeDorException>(() => worker.WaitABARIsOnline(700));

		// The wait ends with its timeout: nothing connects to a device plugged in afterwards, so
		// nothing is lost when it goes again.
		File.WriteAllText(Device.Path, Device.Standard);
		// This waits longer than the 700 given to the wait, so a wait still running would have had
		// time to connect.
		Thread.Sleep(1200);
		// False means no connection-lost event came when the file was deleted again.
		Assert.False(Device.Unplug());
	}
}
