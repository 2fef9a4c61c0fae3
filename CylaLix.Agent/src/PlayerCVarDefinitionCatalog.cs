/*
 * Builds a catalog of console-variable-like names referenced in game and mod XML config files,
 * recording which sources mention each name. Scan(paths) collects mod folders that hold a
 * ModInfo.xml and a Config subfolder, then the core Scan walks the base config root first and the
 * mod roots after it, sorted by label. Each root is listed by a bounded directory walk, each file
 * is parsed with DTDs prohibited, and the names found by Extract are merged into one dictionary
 * that every root shares. Caps on files, bytes, names and sources per name set Truncated instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CylaLix.Agent
{
    public static class PlayerCVarDefinitionCatalog
    {
        /// <summary>
        /// MaxFiles caps both the files listed per root and the files parsed across one whole Scan;
        /// MaxFileBytes is the per-file size limit and also the reader's character limit.
        /// </summary>
        public const int MaxFiles = 2048;
        public const long MaxTotalBytes = 64L * 1024L * 1024L;
        public const long MaxFileBytes = 4L * 1024L * 1024L;
        public const int MaxEntries = 4096;
        /// <summary>
        /// Private limits: directories visited per root, distinct sources kept per name, and
        /// subdirectory depth below a root.
        /// </summary>
        private const int MaxDirectories = 4096;
        private const int MaxSourcesPerEntry = 8;
        private const int MaxDirectoryDepth = 8;

        /// <summary>
        /// A config folder paired with the label recorded for names found in it; the label is
        /// passed through SafeSource before use.
        /// </summary>
        public sealed class SourceRoot
        {
            public string ConfigRoot { get; set; } = "";
            public string Source { get; set; } = "";
        }

        public sealed class Entry
        {
            public string Name { get; set; } = "";
            public string[] Sources { get; set; } = Array.Empty<string>();
        }

        /// <summary>
        /// ScannedFileCount includes files that passed the size checks but then failed to parse;
        /// those failures are counted in SkippedFileCount as well.
        /// </summary>
        public sealed class Result
        {
            public int ScannedFileCount { get; set; }
            public int SkippedFileCount { get; set; }
            public bool Truncated { get; set; }
            public Entry[] Entries { get; set; } = Array.Empty<Entry>();
        }

        /// <summary>
        /// Only immediate subfolders of ModsDirectory that contain ModInfo.xml and a Config folder
        /// become mod roots; an error while listing them leaves the mod list empty.
        /// </summary>
        public static Result Scan(AgentInstallPaths paths)
        {
            if (paths == null) throw new ArgumentNullException(nameof(paths));
            var roots = new List<SourceRoot>();
            var mods = paths.ModsDirectory;
            if (Directory.Exists(mods))
            {
                IEnumerable<string> directories;
                try { directories = Directory.EnumerateDirectories(mods); }
                catch { directories = Array.Empty<string>(); }
                foreach (var directory in directories)
                {
                    if (!File.Exists(Path.Combine(directory, "ModInfo.xml"))) continue;
                    var config = Path.Combine(directory, "Config");
                    if (Directory.Exists(config)) roots.Add(new SourceRoot { ConfigRoot = config, Source = "mod:" + ReadModName(directory) });
                }
            }
            return Scan(Path.Combine(paths.ServerRoot, "Data", "Config"), roots);
        }

        /// <summary>
        /// found, scanned, skipped, totalBytes and truncated are shared by the local ScanRoot
        /// across all roots, so every limit applies to the whole scan rather than per root.
        /// </summary>
        public static Result Scan(string baseConfigRoot, IEnumerable<SourceRoot> modRoots)
        {
            var found = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            int scanned = 0, skipped = 0;
            long totalBytes = 0;
            bool truncated = false;
            void ScanRoot(string root, string source)
            {
                // Once truncated is set, later roots are not read at all.
                if (!Directory.Exists(root) || truncated) return;
                IReadOnlyList<string> files;
                bool fileLimit;
                // A failure to list a root counts as a single skip for the whole root.
                try { files = EnumerateXmlFiles(root, MaxDirectoryDepth, out fileLimit); }
                catch { skipped++; return; }
                if (fileLimit) truncated = true;
                // Sorting makes the set of files reached before a cap the same from run to run.
                foreach (var file in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    if (scanned >= MaxFiles || found.Count >= MaxEntries) { truncated = true; return; }
                    long length;
                    try { length = new FileInfo(file).Length; }
                    catch { skipped++; continue; }
                    // Empty files and files over 4 MiB are skipped without truncating; only
                    // exceeding the total budget marks the result truncated. Example: with 62 MiB
                    // counted, a 3 MiB file makes 65 MiB, so it is skipped and Truncated is set,
                    // yet a later 1 MiB file in the same root still fits.
                    if (length <= 0 || length > MaxFileBytes || totalBytes + length > MaxTotalBytes) { skipped++; if (totalBytes + length > MaxTotalBytes) truncated = true; continue; }
                    // Counted before parsing, so a file that fails to parse still uses up the byte
                    // budget and adds to both scanned and skipped.
                    scanned++;
                    totalBytes += length;
                    try
                    {
                        using (var stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var xml = XmlReader.Create(stream, SafeXmlSettings()))
                        {
                            var document = XDocument.Load(xml, LoadOptions.None);
                            // Merge returns true when a new name was dropped because the
                            // dictionary already held MaxEntries names.
                            if (Merge(found, Extract(document, source))) truncated = true;
                        }
                    }
                    catch { skipped++; }
                }
            }

            ScanRoot(baseConfigRoot, "base_game");
            // Null entries and roots whose folder no longer exists are dropped; ordering by label
            // fixes which mods are read before truncation stops the loop.
            foreach (var root in (modRoots ?? Array.Empty<SourceRoot>()).Where(x => x != null && Directory.Exists(x.ConfigRoot)).OrderBy(x => x.Source, StringComparer.OrdinalIgnoreCase))
            {
                ScanRoot(root.ConfigRoot, SafeSource(root.Source));
                if (truncated) break;
            }
            // Names are sorted case-insensitively, with ties broken ordinally so "Foo" and "foo"
            // keep a stable order.
            return new Result
            {
                ScannedFileCount = scanned,
                SkippedFileCount = skipped,
                Truncated = truncated,
                Entries = found.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Key, StringComparer.Ordinal).Take(MaxEntries)
                    .Select(x => new Entry { Name = x.Key, Sources = x.Value.OrderBy(y => y, StringComparer.OrdinalIgnoreCase).Take(MaxSourcesPerEntry).ToArray() }).ToArray()
            };
        }

        /// <summary>
        /// Unlike Scan, parse errors here are not caught and reach the caller.
        /// </summary>
        public static Entry[] ExtractXml(string xml, string source)
        {
            using (var input = new StringReader(xml ?? ""))
            using (var reader = XmlReader.Create(input, SafeXmlSettings()))
                return Extract(XDocument.Load(reader, LoadOptions.None), SafeSource(source));
        }

        private static Entry[] Extract(XDocument document, string source)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in document.DescendantsAndSelf())
            {
                foreach (var attribute in element.Attributes())
                {
                    if (IsCVarAttribute(attribute.Name.LocalName)) AddCandidate(names, attribute.Value);
                }
                if (string.Equals(element.Name.LocalName, "property", StringComparison.OrdinalIgnoreCase)
                    && IsCVarAttribute(((string)element.Attribute("name") ?? "").Trim()))
                {
                    AddCandidate(names, (string)element.Attribute("value"));
                }
            }
            return names.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ThenBy(x => x, StringComparer.Ordinal)
                .Select(x => new Entry { Name = x, Sources = new[] { SafeSource(source) } }).ToArray();
        }

        /// <summary>
        /// XDocument has no DescendantsAndSelf of its own, so Extract's call resolves to this
        /// extension, which yields nothing for a document without a root.
        /// </summary>
        private static IEnumerable<XElement> DescendantsAndSelf(this XDocument document)
            => document.Root != null ? document.Root.DescendantsAndSelf() : Enumerable.Empty<XElement>();

        /// <summary>
        /// "targetCVar" and "target_CVAR" match, but "targetcvar" does not, because the "CVar"
        /// suffix is compared case-sensitively.
        /// </summary>
        private static bool IsCVarAttribute(string name)
            => string.Equals(name, "cvar", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("_cvar", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("CVar", StringComparison.Ordinal);

        private static void AddCandidate(HashSet<string> names, string raw)
        {
            foreach (var piece in (raw ?? "").Split(','))
            {
                var value = piece.Trim();
                if (value.StartsWith("@", StringComparison.Ordinal)) value = value.Substring(1);
                if (IsExactName(value)) names.Add(value);
            }
        }

        /// <summary>
        /// char.IsLetterOrDigit also accepts non-ASCII letters; any other character, including a
        /// space, rejects the whole value.
        /// </summary>
        public static bool IsExactName(string value)
            => !string.IsNullOrWhiteSpace(value)
                && value.Length <= 80
                && value.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '%' || c == '.' || c == ':' || c == '-');

        /// <summary>
        /// A name already present still takes new sources when the dictionary is full; only new
        /// names are dropped. Sources past eight are ignored without flagging truncation, and
        /// sources that differ only in case collapse into one.
        /// </summary>
        private static bool Merge(Dictionary<string, HashSet<string>> target, IEnumerable<Entry> rows)
        {
            bool truncated = false;
            foreach (var row in rows)
            {
                if (target.Count >= MaxEntries && !target.ContainsKey(row.Name)) { truncated = true; continue; }
                if (!target.TryGetValue(row.Name, out var sources)) target[row.Name] = sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var source in row.Sources) if (sources.Count < MaxSourcesPerEntry) sources.Add(SafeSource(source));
            }
            return truncated;
        }

        /// <summary>
        /// With DTDs prohibited and no resolver, no entities are expanded and no external resources
        /// are fetched; the character cap bounds each document's size.
        /// </summary>
        private static XmlReaderSettings SafeXmlSettings() => new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            MaxCharactersInDocument = MaxFileBytes
        };

        /// <summary>
        /// For each seed in turn, checks the seed and up to six parents, stopping at a filesystem
        /// root, and returns the first Data/Config holding both items.xml and buffs.xml; an
        /// exception abandons that seed and moves to the next.
        /// </summary>
        public static string FindGameConfigRoot(params string[] seeds)
        {
            foreach (var seed in seeds)
            {
                try
                {
                    DirectoryInfo directory = string.IsNullOrWhiteSpace(seed) ? null : new DirectoryInfo(seed);
                    for (int i = 0; i < 7 && directory != null; i++, directory = directory.Parent)
                    {
                        if (AgentInstallPaths.IsFileSystemRoot(directory.FullName)) break;
                        var config = Path.Combine(directory.FullName, "Data", "Config");
                        if (File.Exists(Path.Combine(config, "items.xml")) && File.Exists(Path.Combine(config, "buffs.xml")))
                            return Path.GetFullPath(config);
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Depth-first walk over an explicit stack of (path, depth) pairs with the root at depth 0.
        /// Files are read at every depth up to maxDepth, but subfolders of a folder at maxDepth are
        /// not pushed.
        /// </summary>
        private static IReadOnlyList<string> EnumerateXmlFiles(string root, int maxDepth, out bool truncated)
        {
            truncated = false;
            var result = new List<string>(MaxFiles + 1);
            var stack = new Stack<Tuple<string, int>>();
            string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string rootPrefix = normalizedRoot + Path.DirectorySeparatorChar;
            stack.Push(Tuple.Create(normalizedRoot, 0));
            int visitedDirectories = 0;
            // Allowing the count to reach MaxFiles + 1 leaves one extra file as proof that the
            // limit was exceeded.
            while (stack.Count > 0 && result.Count <= MaxFiles && visitedDirectories < MaxDirectories)
            {
                var item = stack.Pop();
                visitedDirectories++;
                string path;
                try { path = Path.GetFullPath(item.Item1); }
                catch { continue; }
                // A directory that resolves outside the root is skipped.
                if (!string.Equals(path, normalizedRoot, StringComparison.OrdinalIgnoreCase) && !path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                FileAttributes directoryAttributes;
                try { directoryAttributes = File.GetAttributes(path); }
                catch { continue; }
                // Reparse points such as symbolic links and junctions are neither read nor
                // descended into, so links are not followed.
                if ((directoryAttributes & FileAttributes.ReparsePoint) != 0) continue;
                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(path, "*.xml", SearchOption.TopDirectoryOnly); }
                catch { files = Array.Empty<string>(); }
                foreach (var candidate in files)
                {
                    string full;
                    try { full = Path.GetFullPath(candidate); }
                    catch { continue; }
                    // Files must lie below the root prefix itself.
                    if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch { continue; }
                    result.Add(full);
                    if (result.Count > MaxFiles) break;
                }
                if (item.Item2 >= maxDepth) continue;
                IEnumerable<string> children;
                try { children = Directory.EnumerateDirectories(path); }
                catch { children = Array.Empty<string>(); }
                foreach (var child in children) stack.Push(Tuple.Create(child, item.Item2 + 1));
            }
            // Entries left on the stack are unvisited folders, so the listing counts as truncated
            // even when the file count stayed within the limit.
            if (result.Count > MaxFiles || stack.Count > 0 || visitedDirectories >= MaxDirectories) truncated = true;
            // Removes the extra overflow file, leaving exactly MaxFiles.
            if (result.Count > MaxFiles) result.RemoveRange(MaxFiles, result.Count - MaxFiles);
            return result;
        }

        /// <summary>
        /// Takes the first Name element anywhere in ModInfo.xml, preferring its value attribute
        /// over its text; a blank result or a read error falls back to the folder name.
        /// </summary>
        private static string ReadModName(string modDirectory)
        {
            string fallback = SafeSourceName(Path.GetFileName(modDirectory));
            try
            {
                using (var stream = File.Open(Path.Combine(modDirectory, "ModInfo.xml"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var xml = XmlReader.Create(stream, SafeXmlSettings()))
                {
                    var document = XDocument.Load(xml, LoadOptions.None);
                    var value = document.Descendants("Name").Select(x => ((string)x.Attribute("value") ?? x.Value).Trim()).FirstOrDefault();
                    return string.IsNullOrWhiteSpace(value) ? fallback : SafeSourceName(value);
                }
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Any label other than "base_game" is forced under the "mod:" prefix, so "Foo" becomes
        /// "mod:Foo" and "MOD:x/y" becomes "mod:xy".
        /// </summary>
        private static string SafeSource(string value)
        {
            if (string.Equals(value, "base_game", StringComparison.OrdinalIgnoreCase)) return "base_game";
            return value.StartsWith("mod:", StringComparison.OrdinalIgnoreCase)
                ? "mod:" + SafeSourceName(value.Substring(4))
                : "mod:" + SafeSourceName(value);
        }

        /// <summary>
        /// Removes control characters, colons and slashes, keeps the first 64 characters and trims;
        /// "a/b:c" becomes "abc", and an empty result becomes "unknown".
        /// </summary>
        private static string SafeSourceName(string value)
        {
            var sanitized = new string((value ?? "unknown").Where(c => !char.IsControl(c) && c != ':' && c != '/' && c != '\\').Take(64).ToArray()).Trim();
            return sanitized.Length == 0 ? "unknown" : sanitized;
        }
    }
}
