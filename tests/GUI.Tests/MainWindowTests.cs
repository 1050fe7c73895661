/*
 * Runs the real App and MainWindow on Avalonia's headless platform and drives them through the
 * view model's commands, against the simulated device whose file Device writes. The UI tests run
 * the dispatcher's pending jobs before asserting, and Shown then reads only the visible text
 * blocks. These tests share the worker collection, which runs them one at a time with the worker
 * tests, because they all switch the same process-wide device-file variable. A dispatch proxy
 * answers the file dialog, so no real dialog opens.
 */
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GUI.Models;
using GUI.ViewModels;
using GUI.Views;
using WelmeDor;
using Module = WelmeDor.Module;
using WelmeDor.Tests;

[assembly: AvaloniaTestApplication(typeof(GUI.Tests.TestApp))]

namespace GUI.Tests;

public class TestApp
{
	/// <summary>
	/// The assembly attribute points the headless runner at this builder, and it configures the
	/// real App, so the resources that Resource reads come from the application itself.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp() =>
		AppBuilder.Configure<App>().UseReactiveUI().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Scan, choose, and unplug through the view model, in the real App and MainWindow.
/// </summary>
[Collection("worker")]
public class MainWindowTests
{
	/// <summary>
	/// Shows the window so that its bindings and layout exist, then flushes the jobs queued while
	/// showing it.
	/// </summary>
	static MainWindowViewModel Open(out MainWindow window)
	{
		var viewModel = new MainWindowViewModel();
		window = new MainWindow { DataContext = viewModel };
		window.Show();
		Dispatcher.UIThread.RunJobs();
		return viewModel;
	}

	/// <summary>
	/// Runs pending jobs and a layout pass first, so text set through bindings is current;
	/// IsEffectivelyVisible drops blocks hidden directly or by an ancestor.
	/// </summary>
	static List<string> Shown(MainWindow window)
	{
		Dispatcher.UIThread.RunJobs();
		window.UpdateLayout();
		return window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
	}

	/// <summary>
	/// Looks strings up by key, so the assertions hold in whichever language the resources carry.
	/// </summary>
	static string Resource(string key) => Application.Current.Resources[key].ToString();

	[AvaloniaFact]
	public void Scan_lists_each_module_with_version_and_date_and_shows_the_tick()
	{
		// Plug also scans once through the worker, as the program does first.
		Device.Plug();
		var viewModel = Open(out var window);

		viewModel.ScanDeviceCommand.Execute().Subscribe();

		// The order follows the device file's lines; ETHERNET appears under its localized name,
		// while MAIN and MEASURE appear as they are.
		Assert.Equal(["MAIN", "MEASURE", Resource("nameModuleEthernet")], viewModel.Modules.Select(m => m.LocalizedName));
		Assert.True(viewModel.ScanCompletedImg.IsVisible);
		var shown = Shown(window);
		// 1.05 comes from MAIN's version bytes 01 05 and the date from its 06 03 23; 3.02 comes
		// from the ETHERNET line.
		Assert.Contains("1.05", shown);
		Assert.Contains(new DateOnly(2023, 3, 6).ToString(), shown);
		Assert.Contains("3.02", shown);

		// After the unplug, a repeated scan reports the not-found message in the info block.
		Device.Unplug();
		viewModel.ScanDeviceCommand.Execute().Subscribe();
		Assert.Equal(Resource("msgALCBNotFound"), viewModel.InfoBlock.Text);
	}

	[AvaloniaFact]
	public void Choosing_a_package_gives_each_row_its_firmware_and_comparison()
	{
		Device.Plug();
		var viewModel = Open(out var window);
		viewModel.ScanDeviceCommand.Execute().Subscribe();
		// The package holds MAIN firmware dated 10 05 2024 and an ETHERNET EF 3.4 image; MEASURE
		// gets none.
		var package = Device.Package(("main.hex", Device.MainHex(1)), ("eth.hex", Device.EthernetHex(2)));
		// Answers the view model's file interaction with the package path, standing in for the
		// dialog.
		viewModel.FirmwarePath.RegisterHandler(interaction => interaction.SetOutput(PickedFile.For(package)));

		viewModel.LoadFirmwareCommand.Execute().Subscribe();
		Dispatcher.UIThread.RunJobs();

		Assert.True(viewModel.IsFirmwareLoaded);
		// MAIN has 2024 firmware over a 2023 module, so NEW; MEASURE has no firmware, so NO;
		// ETHERNET's 01 02 25 equals the package's 01 02 2025, so SAME.
		Assert.Equal([FirmwareState.NEW, FirmwareState.NO, FirmwareState.SAME], viewModel.Modules.Select(m => m.FirmwareState));
		var shown = Shown(window);
		Assert.Contains(new DateOnly(2024, 5, 10).ToString(), shown);
		Assert.Contains(Resource("cellCompResultNeed"), shown);
		Assert.Contains(Resource("cellCompResultNoData"), shown);
		Assert.Contains(Resource("cellCompResultNoNeed"), shown);
	}

	[AvaloniaFact]
	public void Unplugging_the_idle_device_clears_the_rows()
	{
		Device.Plug();
		var viewModel = Open(out _);
		viewModel.ScanDeviceCommand.Execute().Subscribe();
		Assert.NotEmpty(viewModel.Modules);

		// Unplug returns whether the worker raised its connection-lost event within a second.
		Assert.True(Device.Unplug());
		// Runs the jobs queued by the unplug before checking the emptied list.
		Dispatcher.UIThread.RunJobs();

		Assert.Empty(viewModel.Modules);
		Assert.False(viewModel.ScanCompletedImg.IsVisible);
	}

	[Fact]
	public void Firmware_state_compares_the_firmware_date_with_the_module_date()
	{
		var module = new Module(ModuleType.MAIN, 1, 5, new DateOnly(2023, 3, 6));
		// Only the firmware's year varies, against the module's 2023-03-06, so each expected state
		// follows from the date alone.
		FirmwareState State(int year) => new ModuleItem(module, new HexFirmware(new Module(ModuleType.MAIN, 1, 5, new DateOnly(year, 3, 6)), null)).FirmwareState;

		// A ModuleItem built without firmware reports NO.
		Assert.Equal(FirmwareState.NO, new ModuleItem(module).FirmwareState);
		Assert.Equal(FirmwareState.NEW, State(2024));
		Assert.Equal(FirmwareState.OLD, State(2022));
		Assert.Equal(FirmwareState.SAME, State(2023));
	}

	[Fact]
	public void Hide_converters_show_firmware_or_no_data_only_once_a_package_is_loaded()
	{
		// Calls a multi-value converter with the given values, as a binding with several sources
		// would.
		object Hide(IMultiValueConverter converter, params object[] values) =>
			converter.Convert(values, typeof(bool), null, CultureInfo.InvariantCulture);
		var firmware = new HexFirmware(null, null);

		// In these cases HideConverter gives true only for a true first value without firmware,
		// InvertedHideComverter only for a true first value with firmware, and a false first value
		// gives false for both.
		Assert.Equal(true, Hide(Converters.HideConverter, true, null));
		Assert.Equal(false, Hide(Converters.HideConverter, true, firmware));
		Assert.Equal(false, Hide(Converters.HideConverter, false, null));
		Assert.Equal(true, Hide(Converters.InvertedHideComverter, true, firmware));
		Assert.Equal(false, Hide(Converters.InvertedHideComverter, true, null));
		Assert.Equal(false, Hide(Converters.InvertedHideComverter, false, firmware));
		// An unset first value makes the converter leave the target untouched.
		Assert.Same(BindingOperations.DoNothing, Hide(Converters.HideConverter, AvaloniaProperty.UnsetValue, null));
	}
}

/// <summary>The file that the file dialog would give: only its path is read.</summary>
public class PickedFile : DispatchProxy
{
	string _path;

	/// <summary>
	/// Create builds an IStorageFile at run time whose every call goes to Invoke; the path is set
	/// on the proxy after it is made.
	/// </summary>
	public static IStorageFile For(string path)
	{
		var file = Create<IStorageFile, PickedFile>();
		((PickedFile)(object)file)._path = path;
		return file;
	}

	/// <summary>
	/// Only the Path getter is served, as a Uri built from the file path; any other member throws,
	/// so a test fails if the view model reads more than the path.
	/// </summary>
	protected override object Invoke(MethodInfo method, object[] args) =>
		method.Name == "get_Path" ? new Uri(_path) : throw new NotSupportedException(method.Name);
}
