/*
 * Provides a console command that scans or repairs a saved player profile's buff data by finding a
 * trailing list of length-prefixed CVar keys and dropping the entries whose key
 * MalformedCVarGuardPatch.IsMalformed rejects. Execute checks the arguments and resolves the
 * offline file. Scan only prints what LoadAndRewrite found. Repair also requires the player to be
 * offline, takes a backup, saves the rewritten bytes and reloads them to verify the result.
 * LoadAndRewrite is shared by scan, repair and that verification, and it returns a Result holding
 * the loaded file and the rewritten bytes. If verification throws, the backup is copied back over
 * the .ttp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CylaLix.Agent
{
    /// <summary>
    /// Operator-only repair/scan for malformed TTP CVars.
    /// Usage:
    ///   rb-ttp-cvar scan   &lt;player-id&gt;
    ///   rb-ttp-cvar repair &lt;player-id&gt; confirm
    /// Repair backs up first, removes only malformed CVar entries, and is
    /// offline-only.
    /// </summary>
    public sealed class ConsoleCmdTtpCvarGuard : ConsoleCmdAbstract
    {
        public override string[] getCommands() => new[] { "rb-ttp-cvar" };
        public override string getDescription()
            => "Scan or repair malformed two-GUID CVars in offline TTP files.";
        public override int DefaultPermissionLevel => 0;
        public override string getHelp()
            => "rb-ttp-cvar scan <player-id>\n" +
               "rb-ttp-cvar repair <player-id> confirm\n" +
               "Repair creates a CylaLix reset backup before changing the TTP.";

        public override void Execute(List<string> args, CommandSenderInfo sender)
        {
            // Any first argument other than scan or repair, including no argument at all, only
            // prints help.
            if (args.Count == 0 ||
                (args[0] != "scan" && args[0] != "repair"))
            {
                SdtdConsole.Instance.Output(getHelp());
                return;
            }

            // The player directory must exist for both subcommands, and this is checked before the
            // argument counts are.
            string dir = TtpScanner.PlayersDir();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                SdtdConsole.Instance.Output("[rb-ttp-cvar] Player directory not found.");
                return;
            }

            bool repair = args[0] == "repair";
            if (repair)
            {
                // Repair needs exactly three arguments with the literal confirm last, compared
                // ignoring case, so a repair without confirmation only prints usage.
                if (args.Count != 3 || !string.Equals(args[2], "confirm",
                    StringComparison.OrdinalIgnoreCase))
                {
                    SdtdConsole.Instance.Output(
                        "Usage: rb-ttp-cvar repair <player-id> confirm");
                    return;
                }
                // ResolveOfflineFile maps the player id to a directory d and a file stem s; when
                // it fails, its error text is printed unchanged.
                if (!ResetUtil.ResolveOfflineFile(args[1], out string d, out string s,
                        out string err))
                {
                    SdtdConsole.Instance.Output("[rb-ttp-cvar] " + err);
                    return;
                }
                // Both the raw token and the resolved stem are checked against connected players
                // so that a profile in use is not rewritten.
                if (IsOnline(args[1], s))
                {
                    SdtdConsole.Instance.Output(
                        "[rb-ttp-cvar] Player is online; refusing to rewrite " +
                        "an active TTP. Have them disconnect first.");
                    return;
                }
                RepairOne(d, s);
                return;
            }

            // Scan takes exactly one player id; any other argument count prints scan usage.
            if (args.Count == 2)
            {
                if (!ResetUtil.ResolveOfflineFile(args[1], out string d, out string s,
                        out string err))
                {
                    SdtdConsole.Instance.Output("[rb-ttp-cvar] " + err);
                    return;
                }
                ScanOne(d, s);
            }
            else
            {
                SdtdConsole.Instance.Output("Usage: rb-ttp-cvar scan <player-id>");
            }
        }

        /// <summary>
        /// Runs the same load and rewrite as repair but only prints the Result, so nothing is
        /// saved.
        /// </summary>
        private static void ScanOne(string dir, string stem)
        {
            Print(LoadAndRewrite(dir, stem));
        }

        private static void RepairOne(string dir, string stem)
        {
            Result result = LoadAndRewrite(dir, stem);
            // When there is nothing to repair (no malformed entries, an unparseable list or a load
            // error), this prints the same summary as scan and leaves the file untouched.
            if (!result.Found || result.Pdf == null || result.Rewritten == null)
            {
                Print(result);
                return;
            }
            // The backup must exist before anything is written; an empty path aborts the repair.
            string backup = ResetUtil.BackupTtp(dir, stem);
            if (string.IsNullOrEmpty(backup))
            {
                SdtdConsole.Instance.Output("[rb-ttp-cvar] Backup failed; refusing repair.");
                return;
            }
            try
            {
                // Swaps in a read-only stream over the rewritten bytes so that Save serializes the
                // cleaned CVar list.
                result.Pdf.buffData = new MemoryStream(result.Rewritten, false);
                result.Pdf.Save(dir, stem);
                // Re-check the bytes we wrote before reporting success. If the
                // game's loader/rewriter still disagrees, restore immediately.
                Result verify = LoadAndRewrite(dir, stem);
                // Verification fails if the reload reports an error or if TryRewrite still finds
                // malformed entries; Found false with an empty Error is the clean state.
                if (!string.IsNullOrEmpty(verify.Error) || verify.Found)
                    throw new InvalidDataException(!string.IsNullOrEmpty(verify.Error)
                        ? "verification load failed: " + verify.Error
                        : "verification still found " + verify.Removed +
                          " malformed entries");
            }
            catch (Exception ex)
            {
                try
                {
                    // Restores by overwriting stem.ttp in dir with the backup copy.
                    File.Copy(backup, Path.Combine(dir, stem + ".ttp"), true);
                }
                catch (Exception restoreEx)
                {
                    SdtdConsole.Instance.Output(
                        "[rb-ttp-cvar] REPAIR FAILED and backup restore failed: " +
                        restoreEx.Message + ". Manual backup: " + backup);
                    // When the restore also fails, the backup path is reported for manual recovery
                    // and the verification error is not printed.
                    return;
                }
                SdtdConsole.Instance.Output(
                    "[rb-ttp-cvar] Repair verification failed; original restored: " +
                    ex.Message);
                return;
            }
            SdtdConsole.Instance.Output(
                $"[rb-ttp-cvar] repaired {stem}: removed={result.Removed}, " +
                $"buffBytes={result.OriginalBytes}->{result.Rewritten.Length}, " +
                $"backup={backup}");
        }

        /// <summary>
        /// Returns true when either identifier matches an online player through PlayerResolve, or
        /// when any connected client's save-file token equals the stem ignoring case. Any exception
        /// during the check falls through to false.
        /// </summary>
        private static bool IsOnline(string token, string stem)
        {
            try
            {
                if (PlayerResolve.Online(token) != null ||
                    PlayerResolve.Online(stem) != null)
                    return true;

                // The connection manager or its client list may be null, in which case no client
                // scan happens.
                var list = SingletonMonoBehaviour<ConnectionManager>.Instance
                    ?.Clients?.List;
                if (list == null) return false;
                foreach (var cli in list)
                {
                    if (cli == null) continue;
                    string saveToken = PlayerResolve.SaveFileToken(cli);
                    if (string.Equals(saveToken, stem,
                            StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Found is set only when at least one malformed entry was located and the rewritten bytes
        /// are ready. A load failure or an exception sets Error instead. An unparseable or clean
        /// list leaves Found false and Error empty.
        /// </summary>
        private static Result LoadAndRewrite(string dir, string stem)
        {
            Result result = new Result { Stem = stem };
            try
            {
                if (!ResetUtil.LoadOffline(dir, stem, out PlayerDataFile pdf,
                        out string loadError))
                {
                    result.Error = string.IsNullOrEmpty(loadError)
                        ? "PlayerDataFile did not load" : loadError;
                    return result;
                }
                // OriginalBytes records the size of the buff data before any rewrite, for the
                // report.
                byte[] data = pdf.buffData.ToArray();
                result.OriginalBytes = data.Length;
                if (!TryRewrite(data, out byte[] rewritten, out int removed))
                    return result;
                result.Found = true;
                result.Removed = removed;
                result.Rewritten = rewritten;
                result.Pdf = pdf;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        private static void Print(Result result)
        {
            // The error suffix is added only when an error was recorded.
            string error = string.IsNullOrEmpty(result.Error)
                ? "" : " error=" + result.Error;
            SdtdConsole.Instance.Output(
                $"[rb-ttp-cvar] {result.Stem}: affected={result.Found} " +
                $"malformed={result.Removed} buffBytes={result.OriginalBytes}" +
                error);
        }

        /// <summary>
        /// Removes only entries whose key MalformedCVarGuardPatch.IsMalformed
        /// rejects. Returns false if the CVar list cannot be parsed.
        /// </summary>
        internal static bool TryRewrite(byte[] data, out byte[] rewritten, out int removed)
        {
            // These defaults are what the caller sees on a false return: the input array unchanged
            // and zero removed.
            rewritten = data;
            removed = 0;
            // Find the count/pair-list tail rather than depending on any
            // earlier field layout.
            for (int countPos = 0; countPos + 2 < data.Length; countPos++)
            {
                // Little-endian 16-bit count; bytes 03 00 read as 3.
                int count = data[countPos] | (data[countPos + 1] << 8);
                // A count of zero or above 60000 is treated as implausible and skipped.
                if (count == 0 || count > 60000) continue;
                int pos = countPos + 2;
                var entries = new List<Entry>(count);
                int malformed = 0;
                bool ok = true;
                for (int i = 0; i < count; i++)
                {
                    int entryStart = pos;
                    // Each entry is a 7-bit-encoded key length, the key bytes and then four more
                    // bytes. A length outside 1..4096 or one running past the end rejects this
                    // candidate. For example, length byte 05 gives an entry of 1+5+4 = 10 bytes.
                    if (!Read7Bit(data, ref pos, out int len) || len <= 0 ||
                        len > 0x1000 || pos + len + 4 > data.Length)
                    {
                        ok = false;
                        break;
                    }
                    string key;
                    // throwOnInvalidBytes is true, so invalid UTF-8 throws and rejects this
                    // candidate offset.
                    try { key = new UTF8Encoding(false, true).GetString(data, pos, len); }
                    catch { ok = false; break; }
                    // Skips the key and the four trailing bytes without interpreting them.
                    pos += len + 4;
                    bool bad = MalformedCVarGuardPatch.IsMalformed(key);
                    if (bad) malformed++;
                    entries.Add(new Entry { Start = entryStart, End = pos,
                                            Malformed = bad });
                }
                // A list that parses cleanly but has no malformed keys also continues the search
                // at later offsets, so an unaffected file scans to the end and returns false.
                if (!ok || pos != data.Length || malformed == 0) continue;
                using (var ms = new MemoryStream(data.Length))
                {
                    // Bytes before the count are copied unchanged.
                    ms.Write(data, 0, countPos);
                    int safeCount = count - malformed;
                    // The reduced count is written back little-endian into the same two bytes; for
                    // example, 5 entries with 2 malformed become 03 00.
                    ms.WriteByte((byte)safeCount);
                    ms.WriteByte((byte)(safeCount >> 8));
                    // Kept entries are copied byte-for-byte in their original order, including the
                    // length prefix and the trailing four bytes.
                    foreach (Entry e in entries)
                        if (!e.Malformed)
                            ms.Write(data, e.Start, e.End - e.Start);
                    rewritten = ms.ToArray();
                }
                removed = malformed;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a variable-length integer seven bits per byte, low group first, for at most five
        /// bytes. For example, 85 01 gives 5 + (1&lt;&lt;7) = 133 and advances pos by 2. It returns
        /// false if the data ends or the fifth byte still has its high bit set.
        /// </summary>
        private static bool Read7Bit(byte[] data, ref int pos, out int value)
        {
            value = 0;
            for (int shift = 0; shift < 35 && pos < data.Length; shift += 7)
            {
                byte b = data[pos++];
                value |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Start and End delimit one whole entry, so End minus Start is its full byte length.
        /// </summary>
        private sealed class Entry
        {
            public int Start;
            public int End;
            public bool Malformed;
        }

        /// <summary>
        /// Rewritten and Pdf are filled only when Found is true, and Removed then holds the number
        /// of malformed entries dropped.
        /// </summary>
        private sealed class Result
        {
            public bool Found;
            public int Removed;
            public int OriginalBytes;
            public byte[] Rewritten;
            public PlayerDataFile Pdf;
            public string Stem = "";
            public string Error = "";
        }
    }
}
