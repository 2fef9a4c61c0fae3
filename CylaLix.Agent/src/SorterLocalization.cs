/*
 * Produces the localization rows for CylaLix's own sorter item and, optionally, for the legacy
 * AutoSorter block keys, and keeps the mod's Config localization files in line with that choice.
 * Build returns rows in memory. ReconcileOwnedRows rewrites Localization.txt and Localization.csv
 * on disk, using AddLegacyRows to generate the expected lines and IsLegacyKey to recognise the 24
 * legacy keys already present. Both use the caller's translate callback, so legacy labels follow
 * whatever text it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CylaLix.Agent {
    // Owns CylaLix's sorter identifiers so AutoSorter remains an
    // authoritative invisible compatibility provider rather than a hard
    // dependency.
    internal static class SorterLocalization {
        /// <summary>
        /// Twelve keys whose label is the fixed text AutoSorter; IsLegacyKey and both builders read
        /// this list, so adding a key here changes what reconciliation keeps and removes.
        /// </summary>
        private static readonly string[] LegacyLockedKeys = {
            "cntAutoSorter", "cntAutoSorterRed", "cntAutoSorterOrange",
            "cntAutoSorterYellow", "cntAutoSorterGreen", "cntAutoSorterPink",
            "cntAutoSorterPurple", "cntAutoSorterGrey", "cntAutoSorterWhite",
            "cntAutoSorterArmyGreen", "cntAutoSorterCobalt", "cntAutoSorterVariantHelper"
        };

        /// <summary>
        /// Eleven keys labelled AutoSorter followed by the translated broken-lock suffix in
        /// parentheses.
        /// </summary>
        private static readonly string[] LegacyBrokenLockKeys = {
            "cntAutoSorterInsecure", "cntAutoSorterInsecureRed",
            "cntAutoSorterInsecureOrange", "cntAutoSorterInsecureYellow",
            "cntAutoSorterInsecureGreen", "cntAutoSorterInsecurePink",
            "cntAutoSorterInsecurePurple", "cntAutoSorterInsecureGrey",
            "cntAutoSorterInsecureWhite", "cntAutoSorterInsecureArmyGreen",
            "cntAutoSorterInsecureCobalt"
        };

        /// <summary>
        /// Immutable key/value pair; ReconcileOwnedRows writes it out as key,blocks,value.
        /// </summary>
        internal readonly struct Row {
            internal Row(string key, string value) {
                Key = key;
                Value = value;
            }

            internal string Key { get; }
            internal string Value { get; }
        }

        /// <summary>
        /// Returns the two CylaLix sorter rows first, then the legacy rows only when
        /// includeLegacy is set. The capacity of lengths plus 3 fits all rows: two own rows and one
        /// group description.
        /// </summary>
        internal static IReadOnlyList<Row> Build(
            Func<string, string> translate, bool includeLegacy) {
            if (translate == null) throw new ArgumentNullException("translate");
            var rows = new List<Row>(LegacyLockedKeys.Length +
                LegacyBrokenLockKeys.Length + 3) {
                new Row("cntRefugeSorter", translate("agent.sorter_item_name")),
                new Row("cntRefugeSorterDesc",
                    translate("agent.sorter_item_description"))
            };
            if (!includeLegacy) return rows;
            AddLegacyRows(rows, translate);
            return rows;
        }

        private static void AddLegacyRows(
            List<Row> rows, Func<string, string> translate) {
            // Localization.txt splits CSV fields and does not remove the
            // CSV quote characters. Legacy labels therefore stay single-line
            // rather than exposing a quoting incompatibility to players.
            foreach (var key in LegacyLockedKeys) {
                rows.Add(new Row(key, "AutoSorter"));
            }
            // Translated once and reused for all eleven labels, so a suffix of open gives
            // AutoSorter (open).
            var broken = translate("agent.sorter_legacy_broken_lock");
            foreach (var key in LegacyBrokenLockKeys) {
                rows.Add(new Row(key, "AutoSorter (" + broken + ")"));
            }
            // The group description comes last, bringing the legacy total to 24 rows.
            rows.Add(new Row("cntAutoSorterGroupDesc",
                translate("agent.sorter_legacy_item_description")));
        }

        /// <summary>
        /// With includeLegacy false, every legacy-keyed line is deleted from each existing file;
        /// with it true, the first line per legacy key is kept as found and only absent keys are
        /// added. A file is rewritten only when something changed, and a failure on one file is
        /// logged without stopping the other.
        /// </summary>
        internal static void ReconcileOwnedRows(
            string modFolder, bool includeLegacy,
            Func<string, string> translate, Action<string> log = null) {
            if (translate == null) throw new ArgumentNullException("translate");
            var generated = new List<Row>(
                LegacyLockedKeys.Length + LegacyBrokenLockKeys.Length + 1);
            if (includeLegacy) AddLegacyRows(generated, translate);
            var configDir = Path.Combine(modFolder, "Config");
            foreach (var name in new[] { "Localization.txt", "Localization.csv" }) {
                var path = Path.Combine(configDir, name);
                if (!File.Exists(path)) continue;
                string tempPath = null;
                try {
                    var text = File.ReadAllText(path, Encoding.UTF8);
                    // The first CRLF anywhere decides the line ending for the whole rewritten
                    // file; a file with no CRLF is rejoined with LF.
                    var newline = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0
                        ? "\r\n" : "\n";
                    // CRLF is listed first so it splits as one break rather than leaving a stray
                    // CR; a trailing newline yields a final empty element.
                    var lines = text.Split(new[] { "\r\n", "\n" },
                        StringSplitOptions.None);
                    var retained = new List<string>(lines.Length);
                    var knownLegacy = new HashSet<string>(StringComparer.Ordinal);
                    int removed = 0;
                    foreach (var line in lines) {
                        // The key is everything before the first comma, or the whole line when
                        // there is none, compared exactly and case-sensitively.
                        var comma = line.IndexOf(',');
                        var key = comma < 0 ? line : line.Substring(0, comma);
                        // knownLegacy.Add returns false for a repeat, so a second line with the
                        // same legacy key is dropped even when legacy rows are wanted.
                        if (IsLegacyKey(key)) {
                            // Preserve an external long-name provider when it
                            // has supplied the fallback rows. Keys/keyType stay
                            // as the authoritative join to that provider.
                            if (!includeLegacy || !knownLegacy.Add(key)) {
                                removed++;
                                continue;
                            }
                        }
                        retained.Add(line);
                    }
                    int inserted = 0;
                    if (includeLegacy) {
                        // New rows go before a trailing empty element so the rejoined file still
                        // ends with its newline; for lines [a,b | cntAutoSorter,blocks,X | empty]
                        // the first inserted row lands at index 2.
                        int insertionAt = retained.Count > 0 &&
                            retained[retained.Count - 1].Length == 0
                            ? retained.Count - 1 : retained.Count;
                        foreach (var row in generated) {
                            // A label already present in the file is left as it is rather than
                            // replaced by generated text.
                            if (knownLegacy.Contains(row.Key)) continue;
                            retained.Insert(insertionAt++, row.Key + ",blocks," +
                                EscapeCsv(row.Value));
                            inserted++;
                        }
                    }
                    // Unchanged files are not written, so repeated calls settle into no writes.
                    if (removed == 0 && inserted == 0) continue;
                    tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
                    File.WriteAllText(tempPath,
                        string.Join(newline, retained), new UTF8Encoding(false));
                    // Replace keeps an attribute-protected file writable in
                    // place; deleting/moving it would fail under a read-only
                    // layout even though the original file is writable.
                    File.Replace(tempPath, path, null, true);
                    // Cleared after a successful Replace so the finally block does not try to
                    // delete a temp file that has been consumed.
                    tempPath = null;
                    if (log != null) {
                        log(includeLegacy
                            ? "Restored " + inserted + " missing legacy AutoSorter fallback rows in CylaLix's " + name + "."
                            : "Left external AutoSorter localization authoritative by removing " + removed + " legacy fallback rows from CylaLix's " + name + ".");
                    }
                } catch (Exception ex) {
                    // Never let an optional fallback-table healer take down
                    // the owner service; the mod remains usable with shorter
                    // stock/provider names if one localization file is busy.
                    if (log != null) {
                        log("Could not reconcile CylaLix's legacy fallback rows in " + name + ": " + ex.Message);
                    }
                } finally {
                    // Reached with a path only when the write or replace failed part-way; delete
                    // errors are swallowed.
                    if (tempPath != null && File.Exists(tempPath)) {
                        try { File.Delete(tempPath); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Linear ordinal, case-sensitive check against the group description key and both arrays.
        /// </summary>
        private static bool IsLegacyKey(string key) {
            if (string.Equals(key, "cntAutoSorterGroupDesc", StringComparison.Ordinal)) return true;
            foreach (var locked in LegacyLockedKeys) {
                if (string.Equals(key, locked, StringComparison.Ordinal)) return true;
            }
            foreach (var broken in LegacyBrokenLockKeys) {
                if (string.Equals(key, broken, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static string EscapeCsv(string value) {
            if (string.IsNullOrEmpty(value)) return "";
            // Values containing a comma, quote, CR or LF are wrapped in quotes with inner quotes
            // doubled, so a"b,c becomes "a""b,c"; other values pass through unchanged.
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
                ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
