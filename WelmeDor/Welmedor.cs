/*
 * Reads fields out of UART reply packets and checks each reply's status against the success code
 * for the command that was sent, throwing WelmeDorException on a mismatch. Module and its
 * subclasses decode BCD version, date and serial bytes from device replies. Each module is then
 * paired with a ModuleSpecification entry from a static table that holds its memory ranges and
 * transfer sizes. HexFirmware keeps a firmware stream for one module and decides whether another
 * detected module may receive it.
 */
using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelmeDor
{
    static partial class UARTPackExtnesion
    {
        /// <summary>
        /// Byte 1 of a packet holds its byte count, which GetData uses to find where the payload
        /// ends.
        /// </summary>
        public static byte GetByteCount(this byte[] packet) => packet[1];
        /// <summary>
        /// The status byte at index 4 is cast directly, so a value with no enum member is kept as a
        /// raw number.
        /// </summary>
        public static StatusCode GetStatusCode(this byte[] packet) => (StatusCode)packet[4];
        /// <summary>
        /// Packets shorter than 7 bytes return null; otherwise the payload runs from index 5 up to
        /// but not including index byteCount-1, so byteCount 9 yields indices 5, 6 and 7.
        /// </summary>
        public static byte[]? GetData(this byte[] packet)
        {
            if (packet.Length < 7) return null;
            else return packet[5..(packet.GetByteCount() - 1)];
        }

        /// <summary>
        /// Only the command's own success code passes; any other status, including EA_ERR or
        /// another command's success code, throws with the operation text in the message.
        /// </summary>
        public static void ThrowIfZenlaliaIsNotOK(this StatusCode statusCode, string operation, Command command)
        {
            if (statusCode != command.MatchOkCode()) throw new Exceptions.WelmeDorException(operation, statusCode);
        }
        /// <summary>
        /// Version, serial, boot read and bootload erase replies have their own success codes, and
        /// the other listed commands expect EA_OK. An unlisted command throws
        /// NotImplementedException, so any new Command must be added here before
        /// ThrowIfZenlaliaIsNotOK can accept its replies.
        /// </summary>
        public static StatusCode MatchOkCode(this Command command) => command switch
        {
            Command.C_GETVER => StatusCode.EA_VER,
            Command.C_GETSN => StatusCode.A_SN,
            Command.EC_BOOT_READ => StatusCode.EA_BOOT_READ,
            Command.EC_BOOTLOAD_ERASE => StatusCode.EA_BOOTLOAD_ERASE,

            Command.C_DM_FIND or Command.C_SERVREG or Command.EC_BOOT_IN or Command.EC_BOOT_OUT or Command.EC_BOOT_ERASE or
            Command.EC_BOOT_WRITE or Command.EC_BOOTLOAD_WRITE or Command.EC_BOOT_SELECTBOOT => StatusCode.EA_OK,

            _ => throw new NotImplementedException($"No match OK status code for {command}"),
        };
        /// <summary>
        /// Returns a single zero byte for EC Ethernet modules and for measure boards above major
        /// version 1, and null for every other module.
        /// </summary>
        public static byte[]? GetAlignData(this Module module)
        {
            byte[]? data = null;
            if (module.Type == ModuleType.ETHERNET)
            {
                // An ETHERNET-typed module must be an EthernetModule; otherwise the null-forgiving
                // access throws NullReferenceException.
                if ((module as EthernetModule)!.EthernetModuleType == EthernetModuleType.EC) data = new byte[1];
            }
            else if (module.Type == ModuleType.MEASURE)
            {
                if (module.MajorVersion > 1) data = new byte[1];
            }
            return data;
        }
    }

    public partial class HexFirmware
    {
        /// <summary>
        /// Keeps a reference to the given stream rather than a copy.
        /// </summary>
        public HexFirmware(Module module, MemoryStream ms)
        {
            ApplicableModule = module;
            _firmware = ms;
        }

        MemoryStream _firmware;

        public Module ApplicableModule { get; }
        public MemoryStream Firmware 
        { 
            get
            {
                // Rewinds on every read, so each consumer starts from the first byte even after an
                // earlier reader moved the position.
                _firmware.Position = 0;
                return _firmware;
            }
        }

        /// <summary>
        /// Types must match first. Main boards compare only the minor version, so 1.3 and 2.3 are
        /// compatible. Other modules compare major versions, and Ethernet modules must also share
        /// the EF/EC subtype.
        /// </summary>
        public bool CheckModuleCompatibility(Module module)
        {
            if (module.Type != ApplicableModule.Type) return false;
            if (module.Type == ModuleType.MAIN) return module.MinorVersion == ApplicableModule.MinorVersion;
            else
            {
                if (module.Type == ModuleType.ETHERNET)
                    if ((module as EthernetModule)!.EthernetModuleType != (ApplicableModule as EthernetModule)!.EthernetModuleType) return false;
                return module.MajorVersion == ApplicableModule.MajorVersion;
            }
        }
    }

    public partial class Module
    {
        /// <summary>
        /// versionInfo holds, in BCD, the major and minor version in bytes 0 and 1, then the day,
        /// month and two-digit year. For example, bytes 2 to 4 of 0x15, 0x03, 0x24 give 15 March
        /// 2024. An impossible date makes DateOnly throw ArgumentOutOfRangeException.
        /// </summary>
        public Module(ModuleType type, byte[] versionInfo)
        {
            Type = type;
            MajorVersion = ParseBCD(versionInfo[0]);
            MinorVersion = ParseBCD(versionInfo[1]);
            FirmwareDate = new DateOnly(2000 + ParseBCD(versionInfo[4]), ParseBCD(versionInfo[3]), ParseBCD(versionInfo[2]));
            // This runs after MajorVersion is set because the measure-board lookup depends on it.
            Specification = GetSpecification();
        }
        public Module(ModuleType type, int majorVersion, int minorVersion, DateOnly firmwareDate)
        {
            Type = type;
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            FirmwareDate = firmwareDate;
            // A major version of 0 skips the lookup and leaves Specification unset.
            if (majorVersion != 0) Specification = GetSpecification();
        }

        public int MajorVersion { get; }
        public int MinorVersion { get; }
        public DateOnly FirmwareDate { get; }

        private ModuleSpecification GetSpecification()
        {
            // First throws InvalidOperationException when nothing matches, for example a measure
            // board with major version 3.
            var specs = ModuleSpecification.Specifications.Where(m => m.ModuleType == Type);
            if (Type == ModuleType.MEASURE) return specs.First(s => s.ApplicableVersion == MajorVersion);
            else return specs.First();
        }
        /// <summary>
        /// Each nibble is one decimal digit, so 0x24 becomes 2*10+4 = 24.
        /// </summary>
        protected int ParseBCD(byte data) => ((data & 0xF0) >> 4) * 10 + (data & 0x0F);
    }

    public partial class SerialNumberModule : Module
    {
        /// <summary>
        /// Bytes 1 to 3 each become two decimal digits, so 0x12, 0x03, 0x45 gives "120345". If
        /// serialInfo has fewer than two bytes, the sequence is empty and Aggregate throws
        /// InvalidOperationException.
        /// </summary>
        public SerialNumberModule(ModuleType type, byte[] serialInfo, byte[] versionInfo) : base(type, versionInfo)
        {
            SerialNumber = serialInfo.Skip(1).Take(3).Select(b => ParseBCD(b).ToString("00"))
                                                     .Aggregate((a, b) => a + b);
        }
        public SerialNumberModule(ModuleType type, string serialNumber, int majorVersion, int minorVersion, DateOnly firmwareDate) : base(type, majorVersion, minorVersion, firmwareDate)
        {
            SerialNumber = serialNumber;
        }
    }

    public partial class EthernetModule : SerialNumberModule
    {
        public EthernetModule(byte[] serialInfo, byte[] versionInfo) : base(ModuleType.ETHERNET, serialInfo, versionInfo)
        {
            // Five bytes of version info mean an EF board; longer info carries the subtype in byte
            // 5, cast without range checking.
            EthernetModuleType = versionInfo.Length == 5 ? EthernetModuleType.EF : (EthernetModuleType)versionInfo[5];
        }
        public EthernetModule(EthernetModuleType ethType, string serialNumber, int majorVersion, int minorVersion, DateOnly firmwareDate) : base(ModuleType.ETHERNET, serialNumber, majorVersion, minorVersion, firmwareDate)
        {
            EthernetModuleType = ethType;
        }

        public EthernetModuleType EthernetModuleType { get; }
    }

    public partial class ModuleSpecification
    {
        /// <summary>
        /// GetSpecification takes the first entry whose type matches. Only for MEASURE does it also
        /// require ApplicableVersion to equal the major version, so the version 1 and version 2
        /// measure entries must stay distinct.
        /// </summary>
        public static List<ModuleSpecification> Specifications = new List<ModuleSpecification>
        {
            new ModuleSpecification     //Mainboard
            {
                ModuleType = ModuleType.MAIN, ProgrammStringByteLength = 256,
                BaseMemoryRange = new MemoryRange(0x00000000U, 0x00051FFFU), BootloadMemoryRange = new MemoryRange(0x00052000U, 0x000557F3U),
                BaseMemoryPages = 164, BootReadWriteDataSize = 192, InstructionWordLength = 3,
                ApplicableVersion = 0 //ALL
            },
            new ModuleSpecification //Measuring board
            {
                ModuleType = ModuleType.MEASURE, ProgrammStringByteLength = 64,
                BaseMemoryRange = new MemoryRange(0x00000000U, 0x0001F3FFU), BootloadMemoryRange = new MemoryRange(0x0001F400U, 0x0001FEFFU),
                BaseMemoryPages = 250, BootReadWriteDataSize = 64, InstructionWordLength = 2,
                ApplicableVersion = 1
            },
            new ModuleSpecification //Measuring board
            {
                ModuleType = ModuleType.MEASURE, ProgrammStringByteLength = 128,
                BaseMemoryRange = new MemoryRange(0x00000000U, 0x00009FFFU), BootloadMemoryRange = new MemoryRange(0x0000A000U, 0x0000AFFFU),
                BaseMemoryPages = 80, BootReadWriteDataSize = 96, InstructionWordLength = 3,
                ApplicableVersion = 2
            },
            new ModuleSpecification //BC-01
            {
                ModuleType = ModuleType.BC01, ProgrammStringByteLength = 256,
                BaseMemoryRange = new MemoryRange(0x00000000U, 0x00011FFFU), BootloadMemoryRange = new MemoryRange(0x00012000U, 0x000157F7U),
                BaseMemoryPages = 36, BootReadWriteDataSize = 192, InstructionWordLength = 3,
                ApplicableVersion = 0
            },
            new ModuleSpecification //RS-485
            {
                ModuleType = ModuleType.RS_485, ProgrammStringByteLength = 256,
                BaseMemoryRange = new MemoryRange(0x00000000U, 0x00011FFFU), BootloadMemoryRange = new MemoryRange(0x00012000U, 0x000157F7U),
                BaseMemoryPages = 36, BootReadWriteDataSize = 192, InstructionWordLength = 3,
                ApplicableVersion = 0
            },
            new ModuleSpecification //Ethernet board
            {
                ModuleType = ModuleType.ETHERNET, ProgrammStringByteLength = 192,
                BaseMemoryRange = new MemoryRange(0x1D000000U, 0x1D0DFFFFU), BootloadMemoryRange = new MemoryRange(0x1D0FC000U, 0x1D0FF7FFU),
                EthernetBootMemoryRange = new MemoryRange(0x1FC00000U, 0x1FC03FFFU),
                BaseMemoryPages = 56, BootReadWriteDataSize = 192, InstructionWordLength = 4,
                ApplicableVersion = 0
            }
        };

        public ModuleType ModuleType { get; init; }
        public int ProgrammStringByteLength { get; init; }

        public MemoryRange BaseMemoryRange { get; init; }
        public MemoryRange BootloadMemoryRange { get; init; }
        /// <summary>
        /// Only the Ethernet entry sets this range; all other entries leave it null.
        /// </summary>
        public MemoryRange? EthernetBootMemoryRange { get; init; }

        public int BootReadWriteDataSize { get; init; }
        //2 for ATMEGA32 MCU, 3 for ATMEGA128
        public int InstructionWordLength { get; init; }

        /// <summary>
        /// Only read when matching MEASURE boards; a value of 0 is never compared for the other
        /// types.
        /// </summary>
        public int ApplicableVersion { get; init; }
    }
    internal enum SystemConstants : byte
    {
        START = 0xAA
    }

    public enum StatusCode : byte
    {
        EA_CANCEL = 0x00,
        //OK statuses
        EA_OK = 0x01,
        EA_ERR = 0x02,
        EA_VER = 0x8F,
        EA_BOOT_READ = 0x5F,
        EA_BOOTLOAD_ERASE = 0x9F,
        A_SN = 0x2c,
        /// <summary>
        /// These statuses have no command mapped to them in MatchOkCode, so a reply carrying any of
        /// them fails ThrowIfZenlaliaIsNotOK.
        /// </summary>
        EA_INVALID_DATA = 0x0080, EA_WRITE_ERROR = 0x0095, EA_BE_CHECK = 0x0098,
        EA_TEST_MODE = 0x00A0, EA_SERVICE_MODE = 0x00A8, EA_FSR = 0x00B8,
    }

    public enum ModuleType : byte
    {
        MAIN = 0x00,
        BC01 = 0x01,
        RS_485 = 0x02,
        ETHERNET = 0x03,
        PC_USB = 0xA1,
        MEASURE = 0xC0
    }
    /// <summary>
    /// EF is also the value assigned when a device's version info has no subtype byte.
    /// </summary>
    public enum EthernetModuleType : byte
    {
        EF = 0x00,
        EC = 0x01
    }
}
