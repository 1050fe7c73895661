// Stand-in for the HexParser library (not on any registry here): reads the data records of an
// Intel HEX stream. Only the members that WelmeDor calls.
using System.Globalization;

namespace HexParser
{
	public class HexLine
	{
		public ushort Address { get; init; }
		public byte[] DataBytes { get; init; }
	}

	public static class HexParser
	{
		/// <summary>
		/// Data records whose 16-bit address lies in [min, max], sorted; extended address records are not applied.
		/// </summary>
		public static List<HexLine> GetSorted16BitHexData(Stream stream, ushort min, ushort max, bool cutOverMax)
		{
			return GetSorted32BitHexData(stream, min, max, cutOverMax, false).Values.SelectMany(l => l).OrderBy(l => l.Address).ToList();
		}

		/// <summary>
		/// Data records grouped by the base address of the last extended linear (04) or segment (02)
		/// record; only those whose full address lies in [min, max].
		/// </summary>
		public static SortedDictionary<uint, List<HexLine>> GetSorted32BitHexData(Stream stream, uint min, uint max, bool cutOverMax)
		{
			return GetSorted32BitHexData(stream, min, max, cutOverMax, true);
		}

		private static SortedDictionary<uint, List<HexLine>> GetSorted32BitHexData(Stream stream, uint min, uint max, bool cutOverMax, bool applyBase)
		{
			var groups = new SortedDictionary<uint, List<HexLine>>();
			uint baseAddress = 0;
			var reader = new StreamReader(stream);
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith(';'))
					continue;
				var record = ParseRecord(line);
				var type = record[3];
				var data = record[4..^1];
				if (type == 0x04 || type == 0x02)
				{
					if (applyBase)
						baseAddress = (uint)((data[0] << 8) | data[1]) << (type == 0x04 ? 16 : 4);
					continue;
				}
				if (type != 0x00)
					continue;

				var address = (ushort)((record[1] << 8) | record[2]);
				var full = baseAddress + address;
				if (full < min || full > max)
					continue;
				if (cutOverMax && full + data.Length - 1 > max)
					data = data[..(int)(max - full + 1)];

				if (!groups.TryGetValue(baseAddress, out var lines))
					groups[baseAddress] = lines = new List<HexLine>();
				lines.Add(new HexLine { Address = address, DataBytes = data });
			}
			foreach (var lines in groups.Values)
				lines.Sort((a, b) => a.Address.CompareTo(b.Address));
			return groups;
		}

		private static byte[] ParseRecord(string line)
		{
			if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
				throw new FormatException($"Not an Intel HEX record: {line}");
			var bytes = new byte[(line.Length - 1) / 2];
			for (int i = 0; i < bytes.Length; i++)
				if (!byte.TryParse(line.AsSpan(1 + i * 2, 2), NumberStyles.HexNumber, null, out bytes[i]))
					throw new FormatException($"Bad hex digits: {line}");
			if (bytes.Length != bytes[0] + 5)
				throw new FormatException($"Wrong record length: {line}");
			if (bytes.Sum(b => b) % 256 != 0)
				throw new FormatException($"Wrong checksum: {line}");
			return bytes;
		}
	}
}
