using System.IO.Compression;
using System.Text;
using WelmeDor;

namespace WelmeDor.Tests;

/// <summary>
/// The device file that the FTDI stand-in reads, and firmware packages, made in a temp folder.
/// </summary>
public static class Device
{
	public const string Standard = """
		description ALCOBARIER
		MAIN     version 01 05 06 03 23     serial 00 12 34 56
		MEASURE  version 02 01 15 01 24
		ETHERNET version 03 02 01 02 25 00  serial 00 65 43 21
		""";

	static readonly string Folder = Directory.CreateTempSubdirectory("welmedor-tests").FullName;

	public static string Path => Environment.GetEnvironmentVariable("FTDI_STUB_DEVICE");

	/// <summary>Unplugs the device of the previous test, plugs a new one and scans it, as the program does first.</summary>
	public static ZenlaliaWorker Plug(string description = Standard)
	{
		Unplug();
		var path = System.IO.Path.Combine(Folder, Guid.NewGuid() + ".txt");
		File.WriteAllText(path, description);
		Environment.SetEnvironmentVariable("FTDI_STUB_DEVICE", path);
		var worker = ZenlaliaWorker.Initialize();
		_ = worker.Modules.ToList();
		return worker;
	}

	/// <summary>Deletes the device file and gives the worker's watcher time to notice it.</summary>
	public static bool Unplug()
	{
		if (Path == null || !File.Exists(Path))
			return false;
		var lost = new ManualResetEventSlim();
		Action<ZenlaliaWorker.ConnectionLostReason> handler = r => lost.Set();
		var worker = ZenlaliaWorker.Initialize();
		worker.ConnectionLostEvent += handler;
		File.Delete(Path);
		var noticed = lost.Wait(1000);
		worker.ConnectionLostEvent -= handler;
		// The watcher's handler stops the watcher and closes the handle after raising the event.
		Thread.Sleep(200);
		return noticed;
	}

	public static string Package(params (string Name, string Hex)[] files)
	{
		var path = System.IO.Path.Combine(Folder, Guid.NewGuid() + ".acbf");
		using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
		foreach (var (name, hex) in files)
			using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
				writer.Write(hex);
		return path;
	}

	/// <summary>An Intel HEX image with ;ABAR_ headers; each chunk starts at its 32-bit address.</summary>
	public static string Hex(string module, string version, string date, params (uint Start, byte[] Data)[] chunks)
	{
		var text = new StringBuilder($";ABAR_MODULE {module}\n;ABAR_VERSION {version}\n;ABAR_DATE {date}\n");
		foreach (var (start, data) in chunks)
		{
			uint? upper = null;
			for (int offset = 0; offset < data.Length; offset += 16)
			{
				var address = start + (uint)offset;
				if (address >> 16 != upper)
				{
					upper = address >> 16;
					text.AppendLine(Record(0, 4, [(byte)(upper >> 8), (byte)upper]));
				}
				text.AppendLine(Record((ushort)address, 0, data.Skip(offset).Take(16).ToArray()));
			}
		}
		return text.AppendLine(":00000001FF").ToString();
	}

	static string Record(ushort address, byte type, byte[] data)
	{
		byte[] bytes = [(byte)data.Length, (byte)(address >> 8), (byte)address, type, .. data];
		return ":" + Convert.ToHexString(bytes) + ((byte)-bytes.Sum(b => b)).ToString("X2");
	}

	/// <summary>Random bytes; with words, every fourth byte is the 00 that pads a 3-byte instruction word.</summary>
	public static byte[] Image(int length, int seed, bool words = false)
	{
		var bytes = new byte[length];
		new Random(seed).NextBytes(bytes);
		if (words)
			for (int i = 3; i < length; i += 4)
				bytes[i] = 0;
		return bytes;
	}

	public static string MainHex(int seed, string version = "1 5", string date = "10 05 2024") =>
		Hex("MAIN", version, date, (0x0, Image(4000, seed, true)), (0x52000, Image(400, seed + 1, true)));

	public static string EthernetHex(int seed) =>
		Hex("ETHERNET EF", "3 4", "01 02 2025", (0x1D000000, Image(3000, seed)), (0x1FC00000, Image(700, seed + 1)), (0x1D0FC000, Image(500, seed + 2)));
}

[CollectionDefinition("worker", DisableParallelization = true)]
public class WorkerCollection { }
