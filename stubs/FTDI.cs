// Stand-in for FTDI's D2XX .NET wrapper (FTD2XX_NET) and the device behind it: there is no driver
// and no device here. The device is "plugged in" while the text file named by FTDI_STUB_DEVICE
// exists (see stubs/device.txt); it answers WelmeDor's frames from a simulated flash kept in
// memory per module and area for the life of the process. Only the members that WelmeDor calls.
using System.Globalization;

namespace FTD2XX_NET
{
	public class FTDI
	{
		public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED }
		public enum FT_DATA_BITS : byte { FT_BITS_7 = 7, FT_BITS_8 = 8 }
		public enum FT_STOP_BITS : byte { FT_STOP_BITS_1 = 0, FT_STOP_BITS_2 = 2 }
		public enum FT_PARITY : byte { FT_PARITY_NONE, FT_PARITY_ODD, FT_PARITY_EVEN }

		public class FT_DEVICE_INFO_NODE
		{
			public string Description;
		}

		private class Device
		{
			public string Description = "";
			public Dictionary<byte, (byte[] Version, byte[] Serial)> Modules = new();
		}

		private class ModuleState
		{
			public int Area;
			public int ReadPosition;
			public int WritePosition;
		}

		private const int AREA_BASE = 0, AREA_ETHERNET_BOOT = 1, AREA_BOOTLOAD = 2;
		private const int READ_BLOCK = 192;

		private static readonly Dictionary<string, byte> ModuleBytes = new()
		{
			["MAIN"] = 0x00, ["BC01"] = 0x01, ["RS_485"] = 0x02, ["ETHERNET"] = 0x03, ["MEASURE"] = 0xC0
		};

		private static readonly Dictionary<(byte Module, int Area), List<byte>> Flash = new();
		private static readonly Dictionary<byte, ModuleState> States = new();

		private readonly List<byte> _rx = new();

		public bool IsOpen { get; private set; }

		private static Device ReadDevice()
		{
			var path = Environment.GetEnvironmentVariable("FTDI_STUB_DEVICE");
			if (path == null || !File.Exists(path))
				return null;

			var device = new Device();
			foreach (var line in File.ReadAllLines(path))
			{
				var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
					continue;
				if (words[0] == "description")
				{
					device.Description = string.Join(' ', words.Skip(1));
					continue;
				}
				device.Modules[ModuleBytes[words[0]]] = (Bytes(words, "version"), Bytes(words, "serial"));
			}
			return device;
		}

		private static byte[] Bytes(string[] words, string key)
		{
			var start = Array.IndexOf(words, key);
			if (start < 0)
				return Array.Empty<byte>();
			return words.Skip(start + 1).TakeWhile(w => w.Length == 2 && byte.TryParse(w, NumberStyles.HexNumber, null, out _))
				.Select(w => byte.Parse(w, NumberStyles.HexNumber)).ToArray();
		}

		private FT_STATUS OpenIf(bool found)
		{
			if (!found)
				return FT_STATUS.FT_DEVICE_NOT_FOUND;
			lock (_rx)
				_rx.Clear();
			IsOpen = true;
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS OpenByDescription(string description) => OpenIf(ReadDevice()?.Description == description);

		public FT_STATUS OpenByIndex(uint index) => OpenIf(index == 0 && ReadDevice() != null);

		public FT_STATUS Close()
		{
			IsOpen = false;
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS GetNumberOfDevices(ref uint devcount)
		{
			devcount = ReadDevice() == null ? 0u : 1u;
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// Fills only the Description of the first node, while the real driver fills each node's
		/// fields, such as serial number, type and location.
		/// </summary>
		public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
		{
			var device = ReadDevice();
			if (device != null && devicelist.Length > 0)
				devicelist[0] = new FT_DEVICE_INFO_NODE { Description = device.Description };
			return FT_STATUS.FT_OK;
		}

		private FT_STATUS HandleStatus()
		{
			if (!IsOpen)
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			return ReadDevice() == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
		}

		/// <summary>
		/// This stub ignores both timeouts: Read returns at once with only what is queued, while
		/// the D2XX driver's read waits for the requested count until the read timeout ends.
		/// </summary>
		public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) => HandleStatus();

		/// <summary>
		/// Baud rate and data characteristics are ignored here, and only the open and device checks
		/// are reported; the real driver configures the chip with them.
		/// </summary>
		public FT_STATUS SetBaudRate(uint baudRate) => HandleStatus();

		public FT_STATUS SetDataCharacteristics(FT_DATA_BITS dataBits, FT_STOP_BITS stopBits, FT_PARITY parity) => HandleStatus();

		public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
		{
			var status = HandleStatus();
			lock (_rx)
				rxQueue = status == FT_STATUS.FT_OK ? (uint)_rx.Count : 0;
			return status;
		}

		public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
		{
			var status = HandleStatus();
			if (status != FT_STATUS.FT_OK)
				return status;
			lock (_rx)
			{
				numBytesRead = (uint)Math.Min(numBytesToRead, _rx.Count);
				_rx.CopyTo(0, dataBuffer, 0, (int)numBytesRead);
				_rx.RemoveRange(0, (int)numBytesRead);
			}
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// The reply is queued before Write returns, so it can be read at once; through the real
		/// driver, a device's answer arrives on the line later.
		/// </summary>
		public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
		{
			var status = HandleStatus();
			if (status != FT_STATUS.FT_OK)
				return status;
			numBytesWritten = (uint)numBytesToWrite;

			var frame = dataBuffer.Take(numBytesToWrite).ToArray();
			var answer = Answer(ReadDevice(), frame);
			if (answer != null)
				lock (_rx)
					_rx.AddRange(answer);
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// Frame: AA LEN TYPE A1 CMD DATA… CS. Answer: AA LEN TYPE A1 STATUS DATA… CS, or null for no answer.
		/// </summary>
		private static byte[] Answer(Device device, byte[] frame)
		{
			if (frame.Length < 6 || frame[0] != 0xAA || frame[1] != frame.Length || frame[3] != 0xA1
				|| frame.Take(frame.Length - 1).Sum(b => b) % 256 != frame[^1])
				return null;

			var module = frame[2];
			var command = frame[4];
			var data = frame[5..^1];
			if (!device.Modules.TryGetValue(module, out var info))
				return null;

			lock (Flash)
			{
				if (!States.TryGetValue(module, out var state))
					States[module] = state = new ModuleState();

				switch (command)
				{
					case 0xC6: return Frame(module, 0x8F, info.Version);            // C_GETVER
					case 0xAF: return Frame(module, 0x2C, info.Serial);             // C_GETSN
					case 0x60:                                                      // C_DM_FIND
						return Frame(module, (byte)(data.Length > 0 && device.Modules.ContainsKey(data[0]) ? 0x01 : 0x02));
					case 0x08:                                                      // C_SERVREG
					case 0x86:                                                      // EC_BOOT_OUT
						return Frame(module, 0x01);
					case 0x82:                                                      // EC_BOOT_IN
						Select(state, AREA_BASE);
						return Frame(module, 0x01);
					case 0xD2:                                                      // EC_BOOT_SELECTBOOT
						Select(state, AREA_ETHERNET_BOOT);
						return Frame(module, 0x01);
					case 0x8E:                                                      // EC_BOOT_ERASE
						Memory(module, state.Area).Clear();
						return Frame(module, 0x01);
					case 0x96:                                                      // EC_BOOTLOAD_ERASE
						Select(state, AREA_BOOTLOAD);
						Memory(module, state.Area).Clear();
						return Frame(module, 0x9F);
					case 0x94:                                                      // EC_BOOT_WRITE
					case 0x98:                                                      // EC_BOOTLOAD_WRITE
						var memory = Memory(module, state.Area);
						while (memory.Count < state.WritePosition + data.Length)
							memory.Add(0xFF);
						for (int i = 0; i < data.Length; i++)
							memory[state.WritePosition + i] = data[i];
						state.WritePosition += data.Length;
						return Frame(module, 0x01);
					case 0x8A:                                                      // EC_BOOT_READ
						var stored = Memory(module, state.Area);
						var block = Enumerable.Range(state.ReadPosition, READ_BLOCK)
							.Select(i => i < stored.Count ? stored[i] : (byte)0xFF).ToArray();
						state.ReadPosition += READ_BLOCK;
						return Frame(module, 0x5F, block);
					default:
						return Frame(module, 0x02);
				}
			}
		}

		private static void Select(ModuleState state, int area)
		{
			state.Area = area;
			state.ReadPosition = 0;
			state.WritePosition = 0;
		}

		private static List<byte> Memory(byte module, int area)
		{
			if (!Flash.TryGetValue((module, area), out var memory))
				Flash[(module, area)] = memory = new List<byte>();
			return memory;
		}

		private static byte[] Frame(byte module, byte status, byte[] data = null)
		{
			var bytes = new List<byte> { 0xAA, 0, module, 0xA1, status };
			bytes.AddRange(data ?? Array.Empty<byte>());
			bytes[1] = (byte)(bytes.Count + 1);
			bytes.Add((byte)(bytes.Sum(b => b) % 256));
			return bytes.ToArray();
		}
	}
}
