/*
 * Defines three console commands: an inventory dump for one player by platform id, a viewer and
 * editor for live location-tracker settings, and a reader for a storage crate at world coordinates
 * that can also clear it. Each Execute parses its own arguments, calls one reader or config class,
 * and formats the returned response or setting as console lines. The inventory and crate commands
 * print the response objects from InventoryReader and CrateReader. The location-tracker command
 * changes LocTrackConfig static state. Some of its setters assign a field directly, while others
 * also push the full current set of values through LocTrackConfig.Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public class ConsoleCmdRbInv : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return PrismaCompat.KeepPlus(new[] { "rb-inv" }, new[] { "si", "showinventory" });
        }

        public override string getDescription()
        {
            return "CylaLix: dump a player's belt/bag/equipment (native InventoryReader).";
        }

        public override string getHelp()
        {
            return "Usage:\n" +
                "  rb-inv <platformId>\n\n" +
                "Reads the player's inventory natively — the authoritative client snapshot when online,\n" +
                "or the offline .ttp (PlayerDataFile) when not — and prints belt/bag/equipment.\n" +
                "platformId is the readable id, e.g. EOS_0002c4b7... or Steam_7656...";
        }

        public override int DefaultPermissionLevel => 0;

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // Only the first argument is used, as the platform id, and extra tokens are ignored.
            if (_params.Count < 1)
            {
                SdtdConsole.Instance.Output("usage: rb-inv <platformId>");
                return;
            }
            PlayerInventoryResponse resp = InventoryReader.Read(_params[0]);
            // The header prints even when the player is not found, so counts appear next to
            // found=False.
            SdtdConsole.Instance.Output($"[rb-inv] platformId={_params[0]} found={resp.Found} player='{resp.PlayerName}' " +
                $"belt={resp.Belt.Length} bag={resp.Bag.Length} equip={resp.Equipment.Length}");
            DumpSection("belt", resp.Belt);
            DumpSection("bag", resp.Bag);
            DumpSection("equip", resp.Equipment);
            // When nothing is found, a pending live sync is told apart from a true miss by the
            // response's Source text.
            if (!resp.Found)
                SdtdConsole.Instance.Output(resp.Source == "live_sync_pending"
                    ? "[rb-inv] inventory synchronization pending for online player."
                    : "[rb-inv] not found (no online player and no matching .ttp).");
        }

        private static void DumpSection(string label, InventorySlot[] slots)
        {
            // A null or empty section prints one "(empty)" line instead of slot lines.
            if (slots == null || slots.Length == 0) { SdtdConsole.Instance.Output("  " + label + ": (empty)"); return; }
            // The quality suffix appears only when Quality is above 0. For example Quality 3
            // prints "(q3)" and 0 prints nothing.
            foreach (InventorySlot s in slots)
                SdtdConsole.Instance.Output($"  {label}[{s.Index}] {s.Count} x {s.ItemName}" + (s.Quality > 0 ? $" (q{s.Quality})" : ""));
        }
    }

    public class ConsoleCmdRbLocTrack : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return PrismaCompat.Cmds("loctrack", new[] { "rb-loctrack" }, new[] { "loctrack", "pc-loctrack" });
        }

        public override string getDescription()
        {
            return "CylaLix: location-tracker settings (Prisma: loctrack). History lives in the web panel.";
        }

        public override string getHelp()
        {
            return "rb-loctrack                       show current location-tracker settings\n" +
                   "rb-loctrack enabled <true|false>  toggle position recording\n" +
                   "rb-loctrack interval <seconds>    recording interval (5–3600)\n" +
                   "rb-loctrack maxagedata <hours>    Service-side retention (0 = forever)\n" +
                   "rb-loctrack neardistance <meters> /nearby radius\n" +
                   "rb-loctrack command <newCmd>      the in-game /nearby chat alias (e.g. /loctrack)\n" +
                   "rb-loctrack commandenabled <bool> toggle the chat alias\n" +
                   "rb-loctrack responsecolor <hex>   6-hex /nearby reply color\n" +
                   "rb-loctrack search|showtrack ...  -> position HISTORY lives in the web panel (Location tab)\n  setters change the LIVE session config; the admin UI persists across restarts.";
        }

        public override int DefaultPermissionLevel => 0;

        private static void Out(string s) { SdtdConsole.Instance.Output(s); }

        public override void Execute(List<string> p, CommandSenderInfo _senderInfo)
        {
            // With no arguments the command shows the settings; the same happens for "status" or
            // "show".
            if (p == null || p.Count == 0) { PrintAll(); return; }
            string verb = p[0].ToLowerInvariant();
            // The value is the second token. When it is null, each setter below prints the current
            // value instead of changing it.
            string v = p.Count >= 2 ? p[1] : null;
            switch (verb)
            {
                case "enabled": SetEnabled(v); break;
                case "interval": SetInterval(v); break;
                case "maxagedata": SetMaxAge(v); break;
                case "neardistance": SetNear(v); break;
                case "command": SetCommand(v); break;
                case "commandenabled": SetCommandEnabled(v); break;
                case "responsecolor": SetColor(v); break;
                case "search": case "showtrack":
                    Out("[rb-loctrack] Position history lives in the web panel -> Location tab (browsable heat-map + path replay). The live /nearby + /who give the in-game view.");
                    break;
                case "status": case "show": PrintAll(); break;
                default: Out("[rb-loctrack] unknown verb '" + verb + "'. Use: enabled|interval|maxagedata|neardistance|command|commandenabled|responsecolor (no args = show)."); break;
            }
        }

        private static void PrintAll()
        {
            Out("[rb-loctrack] " + LocTrackConfig.StatusLine());
        }

        /// <summary>
        /// Rebuilds the full setting set from the current statics and passes it to
        /// LocTrackConfig.Set. A setter that assigns one field and then calls Apply therefore sends
        /// its new value together with the unchanged others. The interval is passed only as an
        /// override argument. For example "interval 30" gives Set 30 plus every other current
        /// value.
        /// </summary>
        private static void Apply(int? interval = null)
        {
            LocTrackConfig.Set(LocTrackConfig.Enabled,
                interval ?? LocTrackConfig.RecordingIntervalSeconds,
                LocTrackConfig.MaximumDataAgeHours,
                LocTrackConfig.NearDistance,
                LocTrackConfig.ChatCommand,
                LocTrackConfig.ChatCommandEnabled,
                LocTrackConfig.ResponseColor,
                LocTrackConfig.PermLevel);
        }

        private static void SetEnabled(string v)
        {
            // Assigns the flag directly without calling Apply.
            if (v == null) { Out("[rb-loctrack] enabled = " + LocTrackConfig.Enabled); return; }
            bool b;
            if (!TryBool(v, out b)) { Out("[rb-loctrack] expected true/false, got '" + v + "'."); return; }
            LocTrackConfig.Enabled = b;
            Out("[rb-loctrack] enabled = " + b + (b ? "  (recording)" : "  (paused)"));
        }
        private static void SetInterval(string v)
        {
            if (v == null) { Out("[rb-loctrack] interval = " + LocTrackConfig.RecordingIntervalSeconds + "s"); return; }
            int i;
            // Only numeric form is checked here. The echo reads RecordingIntervalSeconds back
            // after Set, so it shows whatever Set actually stored.
            if (!int.TryParse(v.Trim(), out i)) { Out("[rb-loctrack] expected a number, got '" + v + "'."); return; }
            Apply(interval: i);
            Out("[rb-loctrack] interval = " + LocTrackConfig.RecordingIntervalSeconds + "s");
        }
        private static void SetMaxAge(string v)
        {
            if (v == null) { Out("[rb-loctrack] maxagedata = " + LocTrackConfig.MaximumDataAgeHours + "h (0 = forever)"); return; }
            int i;
            if (!int.TryParse(v.Trim(), out i)) { Out("[rb-loctrack] expected a number, got '" + v + "'."); return; }
            // Assigns the field first so that Apply, which reads the statics, passes the new value
            // to Set.
            LocTrackConfig.MaximumDataAgeHours = i;
            Apply();
            Out("[rb-loctrack] maxagedata = " + LocTrackConfig.MaximumDataAgeHours + "h (0 = forever)");
        }
        private static void SetNear(string v)
        {
            if (v == null) { Out("[rb-loctrack] neardistance = " + LocTrackConfig.NearDistance + "m"); return; }
            int i;
            if (!int.TryParse(v.Trim(), out i)) { Out("[rb-loctrack] expected a number, got '" + v + "'."); return; }
            // Assigns the field first so that Apply passes the new radius through Set, just as
            // maxagedata does.
            LocTrackConfig.NearDistance = i;
            Apply();
            Out("[rb-loctrack] neardistance = " + LocTrackConfig.NearDistance + "m");
        }
        private static void SetCommand(string v)
        {
            if (v == null) { Out("[rb-loctrack] command = " + LocTrackConfig.ChatCommand); return; }
            // Stores the trimmed text as given; no format check is made here.
            LocTrackConfig.ChatCommand = v.Trim();
            Apply();
            Out("[rb-loctrack] command = " + LocTrackConfig.ChatCommand + "  (in-game /nearby alias)");
        }
        private static void SetCommandEnabled(string v)
        {
            if (v == null) { Out("[rb-loctrack] commandenabled = " + LocTrackConfig.ChatCommandEnabled); return; }
            bool b;
            if (!TryBool(v, out b)) { Out("[rb-loctrack] expected true/false, got '" + v + "'."); return; }
            // Assigns the flag directly without calling Apply, as the enabled setter does.
            LocTrackConfig.ChatCommandEnabled = b;
            Out("[rb-loctrack] commandenabled = " + b);
        }
        private static void SetColor(string v)
        {
            if (v == null) { Out("[rb-loctrack] responsecolor = " + LocTrackConfig.ResponseColor); return; }
            // Stores the trimmed text; the 6-hex form from the help text is not checked here.
            LocTrackConfig.ResponseColor = v.Trim();
            Apply();
            Out("[rb-loctrack] responsecolor = " + LocTrackConfig.ResponseColor);
        }

        /// <summary>
        /// Accepts true/1/yes/on and false/0/no/off, ignoring case and surrounding whitespace. Any
        /// other word returns false, and every caller then prints an error and leaves the config
        /// unchanged.
        /// </summary>
        private static bool TryBool(string s, out bool b)
        {
            s = s.Trim().ToLowerInvariant();
            if (s == "true" || s == "1" || s == "yes" || s == "on") { b = true; return true; }
            if (s == "false" || s == "0" || s == "no" || s == "off") { b = false; return true; }
            b = false;
            return false;
        }
    }

    public class ConsoleCmdRbReadCrate : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new[] { "rb-readcrate" };
        }

        public override string getDescription()
        {
            return "CylaLix: read (and optionally clear) a player writable storage crate at x y z (market deposit spike).";
        }

        public override string getHelp()
        {
            return "Usage:\n" +
                "  rb-readcrate <x> <y> <z> [clrIdx] [clear]\n\n" +
                "Reads the ItemStacks in a player-placed writable storage block at the given\n" +
                "world position via the native CrateReader (the same path Rpc.ReadCrate uses).\n" +
                "Prints found/busy/blockName + each item (name, count, quality, slot).\n" +
                "  clrIdx  optional cluster index (default 0).\n" +
                "  clear   pass the literal word 'clear' to ALSO empty the slots it read\n" +
                "          (destructive — only for testing the clear path).";
        }

        public override int DefaultPermissionLevel => 0;

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // Fewer than three arguments prints usage, because x, y and z are all required.
            if (_params.Count < 3)
            {
                SdtdConsole.Instance.Output("usage: rb-readcrate <x> <y> <z> [clrIdx] [clear]");
                return;
            }

            int x, y, z;
            // All three must parse; the checks stop at the first failure and nothing is read.
            if (!TryInt(_params[0], out x) || !TryInt(_params[1], out y) || !TryInt(_params[2], out z))
            {
                SdtdConsole.Instance.Output("[rb-readcrate] x, y, z must be integers.");
                return;
            }

            int clrIdx = 0;
            // A fourth argument is taken as the cluster index unless it is the word "clear". If it
            // fails to parse, clrIdx ends up 0, because int.TryParse sets its out value to 0 on
            // failure.
            if (_params.Count >= 4 && !_params[3].Equals("clear", StringComparison.OrdinalIgnoreCase))
                TryInt(_params[3], out clrIdx);

            // Clear is on when any argument equals "clear", in any position. For example
            // "rb-readcrate 10 60 -5 2 clear" gives clrIdx 2 and clear true, and "rb-readcrate 10
            // 60 -5 clear" gives clrIdx 0 and clear true.
            bool clear = _params.Exists(p => p.Equals("clear", StringComparison.OrdinalIgnoreCase));

            var req = new ReadCrateRequest
            {
                X = x,
                Y = y,
                Z = z,
                ClrIdx = clrIdx,
                Clear = clear
            };
            ReadCrateResponse resp = CrateReader.Read(req);

            // The summary prints before the busy and found checks, so those outcomes still show
            // their flags and any error text.
            SdtdConsole.Instance.Output($"[rb-readcrate] pos=({x},{y},{z}) clrIdx={clrIdx} clear={clear} " +
                $"found={resp.Found} busy={resp.Busy} cleared={resp.Cleared} block='{resp.BlockName}' " +
                $"items={resp.Items.Length}" +
                (string.IsNullOrEmpty(resp.Error) ? "" : " error='" + resp.Error + "'"));

            // Busy is tested before Found, so an open crate reports busy whatever Found holds.
            if (resp.Busy) { SdtdConsole.Instance.Output("  (a player currently has the crate OPEN — read skipped, retry when closed)"); return; }
            if (!resp.Found) { SdtdConsole.Instance.Output("  (no readable player writable storage at that position)"); return; }

            if (resp.Items.Length == 0) { SdtdConsole.Instance.Output("  (crate is empty)"); return; }

            foreach (CrateItem it in resp.Items)
            {
                // Quality is shown when it is 0 or above, so q0 appears here, unlike in the
                // inventory dump. The local name is added only when it is non-empty and differs
                // from the item name.
                SdtdConsole.Instance.Output($"  slot[{it.Slot}] {it.Count} x {it.ItemName}" +
                    (it.Quality >= 0 ? $" (q{it.Quality})" : "") +
                    (string.IsNullOrEmpty(it.LocalName) || it.LocalName == it.ItemName ? "" : "  \"" + it.LocalName + "\""));
            }
        }

        /// <summary>
        /// Uses invariant culture with Integer style, which allows surrounding whitespace and a
        /// leading sign. For example "-12" parses, while "1,000" fails.
        /// </summary>
        private static bool TryInt(string s, out int v)
        {
            return int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }
    }
}
