/*
 * Describes each module type's flash layout: base, bootload and optional Ethernet boot address
 * ranges, the count of base erase pages and the block size for boot reads and writes.
 * ModuleSpecifications maps a ModuleType to one shared static instance, which Module stores and
 * the memory routines read.
 */
using WelmeDor.Exceptions;

namespace WelmeDor
{
	public partial class ModuleSpecification
	{
		public uint BaseMemoryPages { get; private set; }

		public ModuleSpecification() { }

		public ModuleSpecification(MemoryRange baseMemoryRange, MemoryRange? ethernetBootMemoryRange, MemoryRange bootloadMemoryRange, uint memoryPages, int readSize)
		{
			BaseMemoryRange = baseMemoryRange;
			EthernetBootMemoryRange = ethernetBootMemoryRange;
			BootloadMemoryRange = bootloadMemoryRange;

			BaseMemoryPages = memoryPages;
			BootReadWriteDataSize = readSize;

			// Every spec built by this constructor uses 2-byte words, which sends GetHexData down
			// its 16-bit path; the parameterless constructor leaves it 0.
			InstructionWordLength = 2;
		}
	}

	public struct MemoryRange
	{
		public uint Start { get; set; }
		public uint End { get; set; }

		/// <summary>
		/// Ends are inclusive: 0x0 to 0x3FFF gives 0x4000 bytes.
		/// </summary>
		public uint Size => End - Start + 1;

		public MemoryRange(uint start, uint end)
		{
			Start = start;
			End = end;
		}
	}

	public static class ModuleSpecifications
	{
		/// <summary>
		/// Unlisted values throw ArgumentException with no message.
		/// </summary>
		public static ModuleSpecification GetSpecification(ModuleType type)
		{
			return type switch
			{
				ModuleType.MAIN => MAIN,
				ModuleType.BC01 => BC01,
				ModuleType.RS_485 => RS_485,
				ModuleType.ETHERNET => ETHERNET,
				ModuleType.MEASURE => MEASURE,
				_ => throw new ArgumentException()
			};
		}

		public static ModuleSpecification MAIN = new ModuleSpecification(
			new MemoryRange(0x0, 0x3FFF),
			null,
			new MemoryRange(0x3E00, 0x3FFF),
			256,
			0x80
			);

		public static ModuleSpecification BC01 = new ModuleSpecification(
			new MemoryRange(0x0, 0x3FFF),
			null,
			new MemoryRange(0x3E00, 0x3FFF),
			256,
			0x80
			);

		public static ModuleSpecification RS_485 = new ModuleSpecification(
			new MemoryRange(0x0, 0x3FFF),
			null,
			new MemoryRange(0x3E00, 0x3FFF),
			256,
			0x80
			);

		/// <summary>
		/// Only ETHERNET has an Ethernet boot range; its 512 base pages mean 512 erase requests.
		/// </summary>
		public static ModuleSpecification ETHERNET = new ModuleSpecification(
			new MemoryRange(0x0, 0xFDFF),
			new MemoryRange(0x1E000, 0x1FFFF),
			new MemoryRange(0xFE00, 0xFFFF),
			512,
			0x80
			);

		public static ModuleSpecification MEASURE = new ModuleSpecification(
			new MemoryRange(0x0, 0x3FFF),
			null,
			new MemoryRange(0x3E00, 0x3FFF),
			256,
			0x80
			);
	}
}
