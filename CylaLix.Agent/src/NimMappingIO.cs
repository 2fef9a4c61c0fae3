/*
 * Converts name-to-id mappings to and from a compact binary layout and derives a content
 * fingerprint from a pair of them. Write sorts entries so the same mapping always yields the same
 * bytes. Read accepts that layout and rejects short headers, truncated entries, negative ids,
 * empty names and trailing bytes. ComputeContentHash works on the dictionaries themselves, not on
 * encoded bytes, so it does not depend on how a file was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CylaLix.Agent
{
    internal static class NimMappingIO
    {
        // Version 1: int32le 1 | int32le count | entries sorted by (id, name ordinal),
        // each int32le id | 7-bit length-prefixed UTF-8 name.
        public const int FormatVersion = 1;

        public static Dictionary<string, int> Read(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            using (var stream = new MemoryStream(data, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // Eight bytes cover the two int32 header fields, so anything shorter cannot hold
                // both the version and the count.
                if (stream.Length < 8) throw new FormatException("mapping: file shorter than the header");
                reader.ReadInt32(); // version
                int count = reader.ReadInt32();
                if (count < 0) throw new FormatException("mapping: negative entry count");
                for (int i = 0; i < count; i++)
                {
                    // Checking for remaining bytes before each entry stops a large declared count
                    // from looping past the end of the data.
                    if (stream.Position >= stream.Length) throw new FormatException("mapping: truncated entry " + i);
                    int id;
                    string name;
                    try
                    {
                        id = reader.ReadInt32();
                        name = reader.ReadString();
                    }
                    catch (EndOfStreamException) { throw new FormatException("mapping: truncated entry " + i); }
                    if (id < 0) throw new FormatException("mapping: negative id " + id);
                    if (name.Length == 0) throw new FormatException("mapping: empty entry name");
                    // Indexing instead of Add means a repeated name keeps the id of its last
                    // occurrence rather than throwing.
                    result[name] = id;
                }
                if (stream.Position != stream.Length) throw new FormatException("mapping: trailing bytes after the last entry");
            }
            return result;
        }

        // Writes the canonical encoding: sorted by (id, name ordinal).
        public static byte[] Write(IReadOnlyDictionary<string, int> nameToId)
        {
            if (nameToId == null) throw new ArgumentNullException("nameToId");
            var entries = new List<KeyValuePair<string, int>>(nameToId);
            // The tie-break on ordinal name makes the order total, so names that share an id still
            // serialize in one fixed order.
            entries.Sort((a, b) =>
            {
                int byId = a.Value.CompareTo(b.Value);
                return byId != 0 ? byId : string.CompareOrdinal(a.Key, b.Key);
            });
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(FormatVersion);
                writer.Write(entries.Count);
                foreach (var entry in entries)
                {
                    // Validation happens mid-write, so a bad entry throws and the partly filled
                    // stream is discarded, not returned.
                    if (entry.Value < 0) throw new ArgumentException("mapping: negative id for " + entry.Key);
                    if (entry.Key.Length == 0) throw new ArgumentException("mapping: empty name");
                    writer.Write(entry.Value);
                    // BinaryWriter.Write(string) emits the 7-bit length prefix that
                    // BinaryReader.ReadString expects in Read.
                    writer.Write(entry.Key);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        // Canonical, order-independent content identity. Items and blocks are
        // hashed as their own sections, so an item id and a block id of the same value
        // can never collide inside the fingerprint.
        public static string ComputeContentHash(
            IReadOnlyDictionary<string, int> items, IReadOnlyDictionary<string, int> blocks)
        {
            if (items == null) throw new ArgumentNullException("items");
            if (blocks == null) throw new ArgumentNullException("blocks");
            var sb = new StringBuilder();
            AppendCanonical(sb, 'i', items);
            AppendCanonical(sb, 'b', blocks);
            using (SHA256 hash = SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder(digest.Length * 2);
                // Each digest byte becomes two lowercase hex digits, giving a 64-character string
                // for SHA-256.
                foreach (byte b in digest) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        private static void AppendCanonical(StringBuilder sb, char space, IReadOnlyDictionary<string, int> map)
        {
            var names = new List<string>(map.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                // Each line is prefix, tab, name, tab, id, newline, so items {"a": 1} contribute
                // "i\ta\t1\n". Names are sorted by ordinal here, not by id as in the file
                // encoding.
                sb.Append(space).Append('\t').Append(name).Append('\t').Append(map[name]).Append('\n');
            }
        }
    }
}
