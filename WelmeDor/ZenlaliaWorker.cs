/*
 * Talks to one FTDI-attached device: finds and opens it, frames commands, reads replies, reads the
 * module set, loads hex firmware from zip archives, and validates, erases and writes flash areas.
 * Initialize creates one instance that owns the FTDI handle, a WMI removal watcher and a request
 * lock; MakeRequest sends one frame and reads its reply under that lock. Public memory operations
 * set InMemoryProcessing, switch the main module into C_SERVREG mode and run area steps through
 * MemoryOperationWrapper, which reconnects and retries after critical FTDI errors. They then leave
 * boot mode and wait for the device to answer again.
 */
using FTD2XX_NET;
using HexParser;
using System.Collections.Immutable;
using System.IO.Compression;
using WelmeDor.Exceptions;
using System.Management;
using System.Timers;

namespace WelmeDor
{
	/// <summary>
	/// Single instance: the constructor is private and Initialize hands out the stored one.
	/// </summary>
	public class ZenlaliaWorker
	{
		public delegate void OperationStartedHandler(Operation operation, ModuleType type);
		public delegate void DataTransmitProgressHandler(Operation operation, uint current, uint max);
		public delegate void OperationEndedHandler(Operation operation, ModuleType type);
		public delegate void TraceInfoHandler(string message);
		/// <summary>
		/// USB_DETACHED comes from the removal watcher and critical-error reconnects, POWER_DOWN
		/// from reply timeouts in memory operations; OTHER is OnConnectionLost's default.
		/// </summary>
		public enum ConnectionLostReason
		{
			USB_DETACHED,
			POWER_DOWN,
			OTHER
		}

		/// <summary>
		/// The name of the device returned when you call FT_GetDeviceInfo.
		/// This is a null-terminated string.
		/// </summary>
		/// <remarks>
		/// This value is set in the EEPROM during FTDI manufacturing process
		/// </remarks>
		private static string FTDI_ZENLALIA_DESCRIPTION = "ALCOBARIER";

		private static ZenlaliaWorker worker = null;

		/// <summary>
		/// Single driver handle: Connect opens it, while probes, waits, reconnects and the
		/// connection-lost handler close it.
		/// </summary>
		private FTDI _ftdi;
		/// <summary>
		/// WQL EventType 3 selects removal events for any device, so the handler must probe before
		/// treating this device as gone.
		/// </summary>
		private ManagementEventWatcher _connectionWatcher;
		/// <summary>
		/// Held across each send-and-read pair, so the watcher's probe cannot take the reply to
		/// another thread's request.
		/// </summary>
		private readonly object _requestLock = new();

		/// <summary>
		/// Cached module list; null makes the Modules getter read the device again.
		/// </summary>
		private IEnumerable<Module>? _modules;
		/// <summary>
		/// Stays null until a zip archive loads; replaced as a whole on each successful load.
		/// </summary>
		private IEnumerable<HexFirmware>? _hexFirmwares;

		/// <summary>
		/// Flag for processing operations that transfer data with the device to process connection lost events within nested methods
		/// </summary>
		public bool InMemoryProcessing { get; private set; } = false;

		/// <summary>
		/// The watcher starts here, before Initialize attaches its handler; Connect restarts it
		/// later outside memory operations.
		/// </summary>
		private ZenlaliaWorker()
		{
			_ftdi = new FTDI();
			_connectionWatcher = new ManagementEventWatcher("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
			_connectionWatcher.Start();
		}

		public static ZenlaliaWorker Initialize()
		{
			if (worker == null)
			{
				worker = new ZenlaliaWorker();
				worker._connectionWatcher.EventArrived += (s, e) =>
				{
					try
					{
						// A removal event for another device is told apart by probing the main
						// module; only a failed probe counts as this device being detached.
						// The lock keeps the probe from falling between another thread's request
						// and its response.
						lock (worker._requestLock)
							if (!worker.InMemoryProcessing && worker._ftdi.IsOpen)
								worker.MakeRequest(ModuleType.MAIN, Command.C_GETVER);
					}
					catch (Exception)
					{
						// Any probe failure, whether an FTDI error or a reply timeout, counts as
						// detachment; the watcher stays stopped until Connect starts it again.
						worker.OnConnectionLost(ConnectionLostReason.USB_DETACHED);
						worker._connectionWatcher.Stop();
						worker._ftdi.Close();
					}
				};

				// Subscribed while the instance is still private, so it runs before any outside
				// ConnectionLostEvent handler, which then sees the handle closed.
				worker.ConnectionLostEvent += (ConnectionLostReason reason) =>
				{
					// During a memory operation the cached modules are kept, because the device
					// drops off the bus on purpose while it reboots.
					// A power-down ends the operation, so the modules are read again.
					if (!worker.InMemoryProcessing || reason == ConnectionLostReason.POWER_DOWN)
						worker._modules = null;
					worker._ftdi.Close();
				};
			}
			return worker;
		}

		/// <summary>
		/// Firmwares installed on devices.
		/// </summary>
		public IEnumerable<Module> Modules { get => _modules ?? GetDeviceConfiguration(); }

		/// <summary>
		/// Firmwares loaded from files.
		/// </summary>
		public IEnumerable<HexFirmware>? Firmwares => _hexFirmwares;

		/// <summary>
		/// Only .zip and .acbf archives are read, with a case-sensitive extension match; a bare
		/// .hex throws NotImplementedException and anything else a plain Exception. _hexFirmwares
		/// changes only after every entry parses, so any failure keeps the previous set.
		/// </summary>
		public void LoadFirmwaresFromFile(string path)
		{
			if (Path.GetExtension(path) == ".hex")
				throw new NotImplementedException();
			else if (Path.GetExtension(path) == ".zip" || Path.GetExtension(path) == ".acbf")
			{
				var firmwares = new List<HexFirmware>();
				using var zip = ZipFile.OpenRead(path);
				// An archive with no .hex entries yields an empty firmware list.
				foreach (var file in zip.Entries.Where(e => Path.GetExtension(e.Name) == ".hex"))
				{
					// The entry is copied into memory because the stream is used twice: scanned
					// for markers here, then handed to HexFirmware after the rewind below.
					var inputStream = new MemoryStream();
					using (var fileStream = file.Open())
						fileStream.CopyTo(inputStream);
					inputStream.Position = 0;

					// Left undisposed; disposing a StreamReader would also close inputStream,
					// which HexFirmware keeps.
					var reader = new StreamReader(inputStream);
					var fileLines = new List<string>();
					while (!reader.EndOfStream)
					{
						var line = reader.ReadLine();
						fileLines.Add(line);
					}

					// Keeps only ';ABAR' comment lines and drops the ';', so each starts with a
					// HexAbarMark name.
					fileLines = fileLines
						.Where(l => l.StartsWith(";ABAR"))
						.Select(l => l[1..])
						.ToList();
					Module module = null;

					var hexDateRawStr = fileLines.FirstOrDefault(l => l.StartsWith(HexAbarMark.ABAR_DATE.ToString(), true, null));
					if (string.IsNullOrEmpty(hexDateRawStr))
					{
						throw new InvalidHexFileWelmeDorException(HexAbarMark.ABAR_DATE);
					}

					// Tokens after the marker are day, month, year. Fewer than three throw
					// ArgumentOutOfRangeException and non-numbers FormatException, not the
					// hex-file exception; a doubled space gives an empty token that fails to
					// parse.
					var hexDateArr = hexDateRawStr.Split(" ").Skip(1).ToList();
					var hexDate = new DateOnly(int.Parse(hexDateArr[2]), int.Parse(hexDateArr[1]), int.Parse(hexDateArr[0]));

					var hexVerRawStr = fileLines.FirstOrDefault(l => l.StartsWith(HexAbarMark.ABAR_VERSION.ToString(), true, null));
					if (string.IsNullOrEmpty(hexVerRawStr))
					{
						throw new InvalidHexFileWelmeDorException(HexAbarMark.ABAR_VERSION);
					}

					// Example: 'ABAR_VERSION 3 7' gives mainVer 3 and additionalVer 7.
					var hexVerArr = hexVerRawStr.Split(" ").Skip(1).ToList();
					var mainVer = int.Parse(hexVerArr[0]);
					var additionalVer = int.Parse(hexVerArr[1]);

					var hexModuleRawStr = fileLines.FirstOrDefault(l => l.StartsWith(HexAbarMark.ABAR_MODULE.ToString(), true, null));
					if (string.IsNullOrEmpty(hexModuleRawStr))
					{
						throw new InvalidHexFileWelmeDorException(HexAbarMark.ABAR_MODULE);
					}

					var hexModuleArr = hexModuleRawStr.Split(" ").Skip(1).ToList();
					// The module name is parsed case-insensitively against ModuleType; an Ethernet
					// module also needs a second token naming EF or EC.
					if (!Enum.TryParse(hexModuleArr[0], true, out ModuleType hexModuleType))
					{
						throw new InvalidHexFileWelmeDorException(HexAbarMark.ABAR_MODULE);
					}

					// An Ethernet line needs a second token; if it is absent, indexing throws
					// ArgumentOutOfRangeException instead.
					if (hexModuleType == ModuleType.ETHERNET)
					{
						if (!Enum.TryParse(hexModuleArr[1], true, out EthernetModuleType ethernetType))
						{
							throw new InvalidHexFileWelmeDorException(HexAbarMark.ABAR_MODULE);
						}
						module = new EthernetModule(ethernetType, null, mainVer, additionalVer, hexDate);
					}
					module ??= new Module(hexModuleType, mainVer, additionalVer, hexDate);

					// Rewound so HexFirmware gets the stream from its first byte, not from the end
					// left by the marker scan.
					inputStream.Position = 0;

					firmwares.Add(new HexFirmware(module, inputStream));
				}

				_hexFirmwares = firmwares;
			}
			else
				throw new Exception("Unknown file extension");
		}

		/// <summary>
		/// Checks base memory of the AcveBarier module by module type
		/// <para>Memory locks: the method does not check whether the module is already memory write operations</para>
		/// </summary>
		/// <param name="type">AcvtveBarier module type</param>
		public bool ValidateBaseMemory(ModuleType type)
		{
			// Set before the checks and cleared in finally, so a missing module, missing firmware
			// or failed transfer does not leave the flag true.
			InMemoryProcessing = true;
			try
			{
				bool isBaseValid = false;
				//true - if fied doesent exist
				bool? isBootValid = null;

				// With an empty cache, reading Modules queries the device first, so the connection
				// can already be open here.
				var module = Modules?.FirstOrDefault(m => m.Type == type);
				if (module == null)
					throw new ModuleNotFoundException(type);


				// A firmware is accepted only when CheckModuleCompatibility fits it to the module read
				// from the device.
				if (Firmwares?.Any(f => f.CheckModuleCompatibility(module)) != true)
				{
					throw new WelmeDorException($"Firmware for module {type} not found");
				}

				// Connect leaves the removal watcher alone here because InMemoryProcessing is
				// already set.
				Connect();
				SetSERVREGMode(true);

				// Each area runs inside the wrapper, so a critical FTDI error reconnects and
				// restarts that area's read from its start.
				isBaseValid = MemoryOperationWrapper(ValidateBaseMemoryInternal, module, MemoryArea.BASE);
				if (module.Type == ModuleType.ETHERNET)
					isBootValid = MemoryOperationWrapper(ValidateBaseMemoryInternal, module, MemoryArea.ETHERNET_BOOT);

				SetBootMode(module, false);
				Thread.Sleep(500);

				try
				{
					// A failure leaving C_SERVREG mode is swallowed so the comparison result is
					// still returned.
					SetSERVREGMode(false);
				}
				catch (Exception)
				{
					// ignored
				}

				Thread.Sleep(3500);

				// Non-Ethernet modules keep isBootValid null, which counts as true; for Ethernet
				// both areas must match.
				return isBaseValid && (isBootValid ?? true);
			}
			finally
			{
				InMemoryProcessing = false;
			}
		}

		/// <summary>
		/// Writes memory of the AcveBarier module by module type
		/// <para>Memory locks: the method temporarily locks connection lost event and firmwares/device configuration change</para>
		/// </summary>
		/// <param name="type">AcvtveBarier module type</param>
		public void WriteBaseMemory(ModuleType type)
		{
			// Set for the whole sequence: the watcher handler skips its probe, Connect leaves the
			// watcher stopped, and a USB-detach loss keeps the module cache.
			InMemoryProcessing = true;
			try
			{
				var module = Modules?.FirstOrDefault(m => m.Type == type);
				if (module == null)
					throw new ModuleNotFoundException(type);


				if (Firmwares?.Any(f => f.CheckModuleCompatibility(module)) != true)
				{
					throw new WelmeDorException($"Firmware for module {type} not found");
				}

				Connect();
				OnTraceInfoReceived("Wait Alcobarier online");
				// Called with no timeout, so this blocks until the main module answers.
				WaitABARIsOnline();

				SetSERVREGMode(true);

				// Erase and write are separate wrapper calls, so a reconnect repeats only the step
				// that failed.
				MemoryOperationWrapper(EraseMemoryInternal, module, MemoryArea.BASE);
				MemoryOperationWrapper(WriteMemoryInternal, module, MemoryArea.BASE);
				if (module.Type == ModuleType.ETHERNET)
				{
					MemoryOperationWrapper(EraseMemoryInternal, module, MemoryArea.ETHERNET_BOOT);
					MemoryOperationWrapper(WriteMemoryInternal, module, MemoryArea.ETHERNET_BOOT);
				}

				SetBootMode(module, false);
				Thread.Sleep(500);

				try
				{
					SetSERVREGMode(false);
				}
				catch (Exception)
				{
					// ignored
				}

				OnTraceInfoReceived("Wait Alcobarier online");
				Thread.Sleep(3500);

				// The bootload area is handled only after the device answers again, in a new
				// C_SERVREG session.
				WaitABARIsOnline();
				SetSERVREGMode(true);

				// Here erase and write form one retry unit, so a reconnect repeats the erase
				// before writing again.
				MemoryOperationWrapper(EraseMemoryInternal, WriteMemoryInternal, module, MemoryArea.BOOTLOAD);
				// Unlike the earlier exit, a failure here is not swallowed.
				SetSERVREGMode(false);

				Thread.Sleep(3500);

				OnTraceInfoReceived("Wait Alcobarier online");
				WaitABARIsOnline();

				_modules = GetDeviceConfiguration();
			}
			finally
			{
				InMemoryProcessing = false;
			}
		}

		/// <summary>
		/// Keeps reconnecting and sending C_GETVER every 500 ms until the main module answers OK.
		/// With no timeout it waits without limit; a timeout ends the attempts.
		/// </summary>
		public void WaitABARIsOnline(int? timeout = null)
		{
			// Written by the polling task and read after it finishes; the last reply status
			// decides the outcome.
			StatusCode? statusCode = null;
			var timedOut = false;
			// The task ends only on an OK reply or once it sees timedOut, which the caller sets
			// after its first Wait expires.
			var responceTask = new Task(() =>
			{
				while (!timedOut)
				{
					try
					{
						// Returns at once if the handle is open; otherwise it re-enumerates and
						// may throw, which this loop ignores.
						Connect();
						statusCode = MakeRequest(ModuleType.MAIN, Command.C_GETVER).GetStatusCode();
						if (statusCode == Command.C_GETVER.MatchOkCode())
							return;
					}
					catch
					{
						// ignored
					}

					// Closed after any non-OK reply or failure so the next Connect opens afresh;
					// on OK the handle stays open.
					_ftdi.Close();
					Thread.Sleep(500);
				}
			});

			responceTask.Start();
			// With no timeout, -1 makes Wait block indefinitely and timedOut stays false.
			timedOut = !responceTask.Wait(timeout ?? -1);
			// After a timeout the attempt under way is let finish, so nothing touches the device
			// once this returns.
			if (timedOut)
				responceTask.Wait();

			// Only an OK reply counts as online; any other reply before the timeout does not.
			if (statusCode != Command.C_GETVER.MatchOkCode())
				throw new WelmeDorException("Wait online timeout");
		}

		/// <summary>
		/// Reads the area block by block with EC_BOOT_READ and compares it with the image from
		/// GetHexData, returning false at the first differing byte.
		/// </summary>
		private bool ValidateBaseMemoryInternal(Module module, MemoryArea memArea)
		{
			if (memArea == MemoryArea.BOOTLOAD)
				throw new NotImplementedException("BOOTLOAD memory can not be validated");

			// Untrimmed, so the image spans the whole area and bytes absent from the hex file are
			// compared as 0xFF.
			var hexData = GetHexData(module, memArea);
			var operation = memArea == MemoryArea.ETHERNET_BOOT ? Operation.VALIDATE_ETHERNETBOOT : Operation.VALIDATE_BASE;

			SetBootMode(module, true);
			if (memArea == MemoryArea.ETHERNET_BOOT)
				SelectBootEthernet();

			OnTraceInfoReceived($"Start read {memArea} memory for module: " + module.Type);
			OnOperationStarted(operation, module.Type);
			OnDataTransmitProgress(operation, 0, (uint)hexData.Length);

			uint hexDataOffset = 0;
			// One frame with no address is built once and resent for every block; blocks map to
			// offsets only by reply order.
			var request = GetRequest(module.Type, Command.EC_BOOT_READ);
			do
			{
				// Called without _requestLock; the watcher probe stays out because the public
				// caller has set InMemoryProcessing.
				SendRequest(request);
				var response = GetResponse();
				response.GetStatusCode().ThrowIfZenlaliaIsNotOK($"validate firmware {module.Type}", Command.EC_BOOT_READ);

				foreach (var resByte in response.GetData())
				{
					if (resByte != hexData[hexDataOffset++])
					{
						// An early false skips OnOperationEnded and the end trace.
						return false;
					}

					// Bytes past the image end in the last reply are ignored; MAIN's base area
					// stops after 0x4000 = 16384 compared bytes.
					if (hexDataOffset == hexData.Length)
						break;
				}
				OnDataTransmitProgress(operation, hexDataOffset, (uint)hexData.Length);

			} while (hexDataOffset < hexData.Length);

			OnOperationEnded(operation, module.Type);
			OnTraceInfoReceived($"End read {memArea} memory for module: " + module.Type);
			return true;
		}

		private void EraseMemoryInternal(Module module, MemoryArea memArea)
		{
			// BOOTLOAD sends no BOOT_IN; ETHERNET_BOOT also selects the Ethernet boot area.
			if (memArea == MemoryArea.BASE)
				SetBootMode(module, true);
			else if (memArea == MemoryArea.ETHERNET_BOOT)
			{
				SetBootMode(module, true);
				SelectBootEthernet();
			}

			var operation = memArea switch
			{
				MemoryArea.BOOTLOAD => Operation.ERASE_BOOTLOAD,
				MemoryArea.BASE => Operation.ERASE_BASE,
				MemoryArea.ETHERNET_BOOT => Operation.ERASE_ETHERNETBOOT,
				_ => throw new WelmeDorException($"Memory area {memArea} is not detected")
			};

			var command = memArea == MemoryArea.BOOTLOAD ? Command.EC_BOOTLOAD_ERASE : Command.EC_BOOT_ERASE;
			// Only the bootload erase carries a payload, the module's align data.
			var data = memArea == MemoryArea.BOOTLOAD ? module.GetAlignData() : null;
			// BASE is erased one page per request: 256 requests for MAIN, 512 for ETHERNET; other
			// areas take a single request.
			var iterationCount = memArea == MemoryArea.BASE ? module.Specification.BaseMemoryPages : 1;

			OnTraceInfoReceived($"Start erase {memArea} memory for module: {module.Type}");
			OnOperationStarted(operation, module.Type);
			OnDataTransmitProgress(operation, 0, iterationCount);

			// The frame is built once and resent; each reply is checked before the next send, so a
			// failure stops partway.
			var request = GetRequest(module.Type, command, data);
			for (uint i = 0; i < iterationCount; i++)
			{
				SendRequest(request);
				GetResponse().GetStatusCode()
					.ThrowIfZenlaliaIsNotOK($"erase {memArea} firmware {module.Type}", command);
				OnDataTransmitProgress(operation, i + 1, iterationCount);
			}
			OnOperationEnded(operation, module.Type);
			OnTraceInfoReceived($"End erase {memArea} memory for module: {module.Type}");
		}

		private void WriteMemoryInternal(Module module, MemoryArea memArea)
		{
			var spec = module.Specification;
			// Trimmed of trailing 0xFF, so the erased tail after the last data byte is not
			// written.
			var hexData = GetHexData(module, memArea, true);
			// Example with 0x80-byte blocks: 300 trimmed bytes give chunks of 128, 128 and 44; the
			// last is padded with 0xFF to 128, making three writes.
			var hexDataChunks = hexData.Chunk(spec.BootReadWriteDataSize).ToList();

			// An area holding only 0xFF trims to nothing, leaves no chunks, and Last throws
			// InvalidOperationException.
			var rem = hexDataChunks.Last();
			if (rem.Length < spec.BootReadWriteDataSize)
			{
				var data = new byte[spec.BootReadWriteDataSize];
				Array.Fill<byte>(data, 0xFF);
				rem.CopyTo(data, 0);

				hexDataChunks.RemoveAt(hexDataChunks.Count - 1);
				hexDataChunks.Add(data);
			}

			// Image and chunks are prepared before boot mode is entered, so a missing firmware
			// leaves the device state unchanged.
			if (memArea == MemoryArea.BASE)
				SetBootMode(module, true);
			else if (memArea == MemoryArea.ETHERNET_BOOT)
			{
				SetBootMode(module, true);
				SelectBootEthernet();
			}

			var operation = memArea switch
			{
				MemoryArea.BOOTLOAD => Operation.WRITE_BOOTLOAD,
				MemoryArea.BASE => Operation.WRITE_BASE,
				MemoryArea.ETHERNET_BOOT => Operation.WRITE_ETHERNETBOOT,
				_ => throw new WelmeDorException($"Memory area {memArea} is not detected")
			};
			var command = memArea == MemoryArea.BOOTLOAD ? Command.EC_BOOTLOAD_WRITE : Command.EC_BOOT_WRITE;

			OnTraceInfoReceived($"Start load {memArea} memory to module: " + module.Type);
			OnOperationStarted(operation, module.Type);
			uint i = 1;
			foreach (var hexDataChunk in hexDataChunks)
			{
				// Each chunk is the payload of one write request, and its reply is checked before
				// the next chunk is sent.
				MakeRequest(module.Type, command, hexDataChunk)
					.GetStatusCode()
					.ThrowIfZenlaliaIsNotOK($"write {memArea} firmware {module.Type}", command);

				OnDataTransmitProgress(operation, i++, (uint)hexDataChunks.Count);
			}
			OnOperationEnded(operation, module.Type);
			OnTraceInfoReceived($"End load {memArea} memory to module: " + module.Type);
		}

		/// <summary>
		/// MAIN must answer, MEASURE falls back to a placeholder, and BC01, RS_485 and ETHERNET are
		/// read only when CheckModule reports them present; sets _modules as well as returning it.
		/// </summary>
		private IEnumerable<Module>? GetDeviceConfiguration()
		{
			OnTraceInfoReceived("Get device configuration");

			Connect();
			OnTraceInfoReceived("Get MAIN module configuration");
			var mainModule = GetModuleConfiguration(ModuleType.MAIN);

			OnTraceInfoReceived("Get MEASURE module configuration");
			Module measureModule = null;
			try
			{
				measureModule = GetModuleConfiguration(ModuleType.MEASURE);
			}
			catch
			{
				// A missing or silent MEASURE module is replaced by a MEASURE placeholder with
				// version 0.0 and date 2000-01-01.
				measureModule = new Module(ModuleType.MEASURE, 0, 0, new DateOnly(2000, 1, 1));
			}

			OnTraceInfoReceived("Get BC-01 module configuration");
			Module? BC01 = null;
			if (CheckModule(ModuleType.BC01))
			{
				BC01 = GetModuleConfiguration(ModuleType.BC01);
			}

			OnTraceInfoReceived("Get RS_485 module configuration");
			Module? RS485 = null;
			if (CheckModule(ModuleType.RS_485))
			{
				RS485 = GetModuleConfiguration(ModuleType.RS_485);
			}

			OnTraceInfoReceived("Get ETH module configuration");
			Module? ETHERNET = null;
			if (CheckModule(ModuleType.ETHERNET))
			{
				ETHERNET = GetModuleConfiguration(ModuleType.ETHERNET);
			}

			// Absent optional modules are dropped as nulls; the Where is lazy and runs again on
			// each enumeration.
			_modules = new List<Module>() { mainModule, measureModule, BC01, RS485, ETHERNET }.Where(m => m != null);
			return _modules;
		}

		/// <summary>
		/// Asks for C_GETVER; MEASURE is built from that alone, while other types also need C_GETSN
		/// and become an EthernetModule or a SerialNumberModule.
		/// </summary>
		private Module GetModuleConfiguration(ModuleType type)
		{
			var versionResponse = MakeRequest(type, Command.C_GETVER);

			versionResponse.GetStatusCode().ThrowIfZenlaliaIsNotOK($"retreiving version info from {type}", Command.C_GETVER);
			if (type == ModuleType.MEASURE)
				return new Module(type, versionResponse.GetData());

			var serialResponse = MakeRequest(type, Command.C_GETSN);
			serialResponse.GetStatusCode().ThrowIfZenlaliaIsNotOK($"retreiving serial info from {type}", Command.C_GETSN);
			return type switch
			{
				ModuleType.ETHERNET => new EthernetModule(serialResponse.GetData(), versionResponse.GetData()),
				_ => new SerialNumberModule(type, serialResponse.GetData(), versionResponse.GetData()),
			};
		}

		/// <summary>
		/// Builds the expected image of one area: a buffer of the area's size filled with 0xFF,
		/// overwritten by hex data placed at its address minus the area start.
		/// </summary>
		private byte[] GetHexData(Module module, MemoryArea memArea, bool trimEmptyEnd = false)
		{
			var spec = module.Specification;
			// If several firmwares fit the module, the first one is used.
			var firmware = Firmwares?.FirstOrDefault(f => f.CheckModuleCompatibility(module));
			if (firmware == null)
				throw new WelmeDorException($"Firmware for module {module} not found");

			// ETHERNET_BOOT reads .Value, which throws InvalidOperationException for specs with no
			// Ethernet boot range.
			uint fileSize = memArea switch
			{
				MemoryArea.BASE => spec.BaseMemoryRange.Size,
				MemoryArea.BOOTLOAD => spec.BootloadMemoryRange.Size,
				MemoryArea.ETHERNET_BOOT => spec.EthernetBootMemoryRange.Value.Size,
				_ => throw new ArgumentException()
			};

			uint memMinAddress = memArea switch
			{
				MemoryArea.BASE => spec.BaseMemoryRange.Start,
				MemoryArea.BOOTLOAD => spec.BootloadMemoryRange.Start,
				MemoryArea.ETHERNET_BOOT => spec.EthernetBootMemoryRange.Value.Start,
				_ => throw new ArgumentException()
			};

			uint memMaxAddress = memArea switch
			{
				MemoryArea.BASE => spec.BaseMemoryRange.End,
				MemoryArea.BOOTLOAD => spec.BootloadMemoryRange.End,
				MemoryArea.ETHERNET_BOOT => spec.EthernetBootMemoryRange.Value.End,
				_ => throw new ArgumentException()
			};

			var fileData = new byte[fileSize];
			Array.Fill(fileData, (byte)0xFF);

			if (spec.InstructionWordLength == 2)
			{
				// Offsets are relative to the area start: with ETHERNET's bootload start 0xFE00, a
				// line at 0xFE10 lands at index 0x10.
				var hexLines = HexParser.HexParser.GetSorted16BitHexData(firmware.Firmware, (ushort)memMinAddress, (ushort)memMaxAddress, true);
				foreach (var hexLine in hexLines)
					hexLine.DataBytes.CopyTo(fileData, hexLine.Address - memMinAddress);
			}
			else
			{
				// In this path each group's key is added to the line address before the area start
				// is subtracted.
				var hexLines = HexParser.HexParser.GetSorted32BitHexData(firmware.Firmware, memMinAddress, memMaxAddress, true);
				foreach (var hexLineCollection in hexLines)
				{
					foreach (var hexLine in hexLineCollection.Value)
						hexLine.DataBytes.CopyTo(fileData, hexLine.Address + hexLineCollection.Key - memMinAddress);
				}

				// For 3-byte words every fourth byte is dropped: indices 3, 7, 11 and so on go, so
				// 8 bytes become 6.
				if (spec.InstructionWordLength == 3)
					fileData = fileData.Where((b, i) => (i + 1) % (spec.InstructionWordLength + 1) != 0).ToArray();
			}

			if (trimEmptyEnd)
			{
				// FindLastIndex gives -1 when every byte is 0xFF, so Take(0) returns an empty
				// array.
				var index = Array.FindLastIndex(fileData, b => b != 0xFF);
				fileData = fileData.Take(index + 1).ToArray();
			}

			return fileData;
		}

		/// <summary>
		/// When closed: more than one described device throws, exactly one is opened by
		/// description, and with none each FTDI device is probed by index.
		/// </summary>
		private void Connect()
		{
			if (_ftdi.IsOpen)
				return;

			var count = GetAbarDeviceCount();
			if (count > 1)
				throw new WelmeDorException($"There is {count} connected to PC. Allowed only one device per time.");

			if (count == 1)
			{
				_ftdi.OpenByDescription(FTDI_ZENLALIA_DESCRIPTION).ThrowIfFTDIIsNotOK();
				SetFTDISettings();
			}
			else
			{
				if (!ProbeAndConnectAbarDevice())
					throw new ZenlaliaDeviceNotFoundException();
			}

			// Outside memory operations the watcher is restarted, since the watcher handler stops
			// it after a detach.
			if (!InMemoryProcessing)
				_connectionWatcher.Start();
		}

		private uint GetAbarDeviceCount()
		{
			return (uint)GetDeviceList().Count(device => device.Description == FTDI_ZENLALIA_DESCRIPTION);
		}

		/// <summary>
		/// Opens each listed device by index in turn and keeps the first whose MAIN reply to
		/// C_GETVER is OK; other opened devices are closed again.
		/// </summary>
		private bool ProbeAndConnectAbarDevice()
		{
			var devices = GetDeviceList();

			for (uint i = 0; i < devices.Length; i++)
			{
				var status = _ftdi.OpenByIndex(i);
				if (status == FTDI.FT_STATUS.FT_OK)
				{
					SetFTDISettings();

					try
					{
						if (MakeRequest(ModuleType.MAIN, Command.C_GETVER).GetStatusCode() == Command.C_GETVER.MatchOkCode())
							return true;
						_ftdi.Close();
					}
					catch
					{
						_ftdi.Close();
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Sizes the array from the driver's device count, then fills it; a non-OK status throws.
		/// </summary>
		private FTDI.FT_DEVICE_INFO_NODE[] GetDeviceList()
		{
			uint devCount = 0;
			_ftdi.GetNumberOfDevices(ref devCount).ThrowIfFTDIIsNotOK();
			var deviceList = new FTDI.FT_DEVICE_INFO_NODE[devCount];
			_ftdi.GetDeviceList(deviceList).ThrowIfFTDIIsNotOK();

			return deviceList;
		}

		private void SetFTDISettings()
		{
			// Set the read and write timeouts to 500 milliseconds
			_ftdi.SetTimeouts(500, 500);
			// Set up device data parameters
			// Set Baud rate to 38400
			_ftdi.SetBaudRate(38400);
			// Set data characteristics - Data bits, Stop bits, Parity
			_ftdi.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);

		}

		/// <summary>
		/// Handlers run synchronously on the raising thread, which can be the watcher's event
		/// thread for connection loss.
		/// </summary>
		public event DataTransmitProgressHandler DataTransmitProgressEvent;
		public event TraceInfoHandler TraceInfoEvent; //string
		public event OperationStartedHandler OperationStartedEvent; //Operation
		public event OperationEndedHandler OperationEndedEvent; //Operation
		public event Action<ConnectionLostReason> ConnectionLostEvent;

		private void OnDataTransmitProgress(Operation operation, uint current, uint max)
		{
			DataTransmitProgressEvent?.Invoke(operation, current, max);
		}

		private void OnTraceInfoReceived(string message)
		{
			TraceInfoEvent?.Invoke(message);
		}

		private void OnConnectionLost(ConnectionLostReason reason = ConnectionLostReason.OTHER)
		{
			ConnectionLostEvent?.Invoke(reason);
		}

		private void OnOperationStarted(Operation operation, ModuleType type)
		{
			OperationStartedEvent?.Invoke(operation, type);
		}

		private void OnOperationEnded(Operation operation, ModuleType type)
		{
			OperationEndedEvent?.Invoke(operation, type);
		}

		/// <summary>
		/// Asks MAIN, not the module itself, with C_DM_FIND and the type as data; only EA_OK means
		/// present, and FTDI errors or timeouts propagate.
		/// </summary>
		private bool CheckModule(ModuleType type)
		{
			return MakeRequest(ModuleType.MAIN, Command.C_DM_FIND, new byte[] { (byte)type }).GetStatusCode() == StatusCode.EA_OK;
		}

		private void SetBootMode(Module module, bool isOn)
		{
			// BOOT_IN carries the module's align data and BOOT_OUT none; both go to the module's
			// own type.
			var byteData = isOn ? module.GetAlignData() : null;
			var command = isOn ? Command.EC_BOOT_IN : Command.EC_BOOT_OUT;

			OnTraceInfoReceived("Send request BOOT_" + (isOn ? "IN" : "OUT"));
			MakeRequest(module.Type, command, byteData).GetStatusCode().ThrowIfZenlaliaIsNotOK("request BOOT_" + (isOn ? "IN" : "OUT"), command);
			OnTraceInfoReceived("BOOT_" + (isOn ? "IN" : "OUT") + ": success");
		}

		private void SelectBootEthernet()
		{
			OnTraceInfoReceived("Send request SELECTBOOT");
			// Always addressed to ETHERNET, whichever module started the step.
			MakeRequest(ModuleType.ETHERNET, Command.EC_BOOT_SELECTBOOT).GetStatusCode().ThrowIfZenlaliaIsNotOK("request SELECTBOOT", Command.EC_BOOT_SELECTBOOT);
		}

		private void SetSERVREGMode(bool isOn)
		{
			// A single byte: 1 to enter, 0 to leave, since a new byte array starts zeroed.
			var arg = isOn ? new byte[] { 1 } : new byte[1];

			OnTraceInfoReceived("Send request C_SERVREG " + (isOn ? "IN" : "OUT"));
			MakeRequest(ModuleType.MAIN, Command.C_SERVREG, arg).GetStatusCode().ThrowIfZenlaliaIsNotOK("request C_SERVREG " + (isOn ? "IN" : "OUT"), Command.C_SERVREG);
			OnTraceInfoReceived("C_SERVREG " + (isOn ? "IN" : "OUT") + ": success");
		}

		/// <summary>
		/// Framing happens outside the lock; only the write and its reply read are serialized.
		/// </summary>
		private byte[] MakeRequest(ModuleType to, Command command, byte[] data = null)
		{
			var orderedBytes = GetRequest(to, command, data);

			lock (_requestLock)
			{
				SendRequest(orderedBytes);
				return GetResponse();
			}
		}

		private byte[] GetRequest(ModuleType type, Command command, byte[] data = null)
		{
			// Values are cast to byte, keeping the low eight bits, so C_DM_FIND's 0x2060 goes out
			// as 0x60.
			var orderedBytes = new List<byte>()
			{
				(byte)Operation.MODULE_DATA_IN, //END point
				(byte)type, //FROM
				(byte)Operation.TO_DM, //TO
                (byte)command
			};
			if (data != null)
				orderedBytes.AddRange(data); //DATA

			// Inserted once the other bytes are in; +2 covers this byte and the checksum, so a
			// 0x80-byte write gives 4 + 128 + 2 = 134, and payloads over 249 bytes overflow the
			// byte.
			orderedBytes.Insert(1, (byte)(orderedBytes.Count() + 2)); //LEN with Response
			// Low byte of the sum of every preceding byte, the length included.
			orderedBytes.Add((byte)(orderedBytes.Sum(a => (int)a) % 256)); //CS

			return orderedBytes.ToArray() ;
		}

		private uint SendRequest(byte[] data)
		{
			uint bytesWriten = 0;
			_ftdi.Write(data, data.Length, ref bytesWriten).ThrowIfFTDIIsNotOK();

			return bytesWriten;
		}

		/// <summary>
		/// Polls for one reply frame: waits for any byte, reads two, takes the second as the whole
		/// frame length, then waits until the rest is queued and reads it.
		/// </summary>
		private byte[] GetResponse()
		{
			CancellationTokenSource ctSource = new();
			var ct = ctSource.Token;

			// Each wait gets its own 1500 ms window; expiry cancels the token and the loop throws
			// OperationCanceledException, which memory wrappers treat as power-down.
			using var timeOut = new System.Timers.Timer(1500);
			timeOut.Elapsed += (s, e) => ctSource.Cancel();

			uint rxCount = 0;
			uint count = 0;
			uint trueLen = 0;
			var prebuffer = new byte[2];

			timeOut.Start();
			while (rxCount < 1)
			{
				ct.ThrowIfCancellationRequested();
				_ftdi.GetRxBytesAvailable(ref rxCount).ThrowIfFTDIIsNotOK();
			}
			timeOut.Stop();

			_ftdi.Read(prebuffer, 2, ref count).ThrowIfFTDIIsNotOK();
			trueLen = prebuffer[1];

			timeOut.Start();
			// Waits until bytes already read plus those queued equal the length byte; length 8
			// waits for 6 queued bytes. If more arrive than the length, the sum never matches and
			// the wait ends by timeout.
			while (trueLen != count + rxCount)
			{
				ct.ThrowIfCancellationRequested();
				_ftdi.GetRxBytesAvailable(ref rxCount).ThrowIfFTDIIsNotOK();
			}
			timeOut.Stop();

			var buffer = new byte[rxCount];
			_ftdi.Read(buffer, rxCount, ref count).ThrowIfFTDIIsNotOK();

			var list = new List<byte>();
			list.AddRange(prebuffer);
			list.AddRange(buffer);

			return list.ToArray();
		}

		/// <summary>
		/// Reruns the operation from its start after a critical FTDI error once RestoreConnection
		/// has reconnected, with no retry limit. A reply timeout raises POWER_DOWN and becomes
		/// ZenlaliaPowerDownException; other exceptions pass through unchanged.
		/// </summary>
		private T MemoryOperationWrapper<T>(Func<Module, MemoryArea, T> operation, Module module, MemoryArea memArea)
		{
			while (true)
			{
				try
				{
					return operation(module, memArea);
				}
				catch (FTDICriticalException)
				{
					RestoreConnection(ConnectionLostReason.USB_DETACHED);
				}
				catch (OperationCanceledException)
				{
					OnConnectionLost(ConnectionLostReason.POWER_DOWN);
					throw new ZenlaliaPowerDownException();
				}
				catch
				{
					throw;
				}
			}
		}

		private void MemoryOperationWrapper(Action<Module, MemoryArea> operation, Module module, MemoryArea memArea)
		{
			while (true)
			{
				try
				{
					operation(module, memArea);
					return;
				}
				catch (FTDICriticalException)
				{
					RestoreConnection(ConnectionLostReason.USB_DETACHED);
				}
				catch (OperationCanceledException)
				{
					OnConnectionLost(ConnectionLostReason.POWER_DOWN);
					throw new ZenlaliaPowerDownException();
				}
				catch
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Both operations form one unit: a critical error during the second reruns the first as
		/// well.
		/// </summary>
		private void MemoryOperationWrapper(Action<Module, MemoryArea> operation1, Action<Module, MemoryArea> operation2, Module module, MemoryArea memArea)
		{
			while (true)
			{
				try
				{
					operation1(module, memArea);
					operation2(module, memArea);
					return;
				}
				catch (FTDICriticalException)
				{
					RestoreConnection(ConnectionLostReason.USB_DETACHED);
				}
				catch (OperationCanceledException)
				{
					OnConnectionLost(ConnectionLostReason.POWER_DOWN);
					throw new ZenlaliaPowerDownException();
				}
				catch
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Raises the loss event, whose Initialize handler closes the handle and keeps the cache
		/// during memory operations, then polls every 500 ms without limit until a described device
		/// is listed or a probe connects.
		/// </summary>
		private void RestoreConnection(ConnectionLostReason reason)
		{
			OnConnectionLost(reason);
			_ftdi.Close();
			do
			{
				OnTraceInfoReceived("Try to restore connection");
				Thread.Sleep(500);
			} while (GetAbarDeviceCount() < 1 && !ProbeAndConnectAbarDevice());

			// Returns at once if the probe left the device open; otherwise opens by description,
			// and throws if several devices are listed.
			Connect();
			OnTraceInfoReceived("Connection restored");
		}
	}
}
