/*
 * Writes Intel HEX text for the tests: type 0 data records of up to 16 bytes, and the end record.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TSoloManager.Tests
{
    static class HexFile
    {
        public const string EndOfFile = ":00000001FF";

        public static List<string> DataRecords(byte[] data)
        {
            var records = new List<string>();
            for (int offset = 0; offset < data.Length; offset += 16)
            {
                // Count, then the offset as a big-endian 16-bit address; 600 bytes end with 8
                // bytes at offset 592.
                var record = new List<byte> { (byte)System.Math.Min(16, data.Length - offset), (byte)(offset >> 8), (byte)offset, 0 };
                record.AddRange(data.Skip(offset).Take(16));
                // All record bytes then sum to 0 mod 256: sixteen zeros at offset 0 sum to 16, so
                // the checksum is F0.
                record.Add((byte)-record.Sum(x => x));
                records.Add(":" + string.Concat(record.Select(x => x.ToString("X2"))));
            }
            return records;
        }

        public static string Write(string name, IEnumerable<string> records)
        {
            File.WriteAllLines(name, records);
            return Path.GetFullPath(name);
        }
    }
}
