/*
 * Parses the reserve console command's subcommands and applies them through the static
 * ReservedSlots API. It can toggle the gate, set the held-seat count, add, update or remove
 * reserved entries, and list them with their expiry state. The first argument picks the subcommand
 * case-insensitively. Each branch checks its own argument count and parsing before calling
 * ReservedSlots, so invalid input only prints usage and changes nothing. The list branch works out
 * expiry locally from the stored string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CylaLix.Agent
{
    // rb-reserve <sub> …
    //   enabled <true|false>            enable/disable the reserved-slot gate
    //   buffer <n>                      DonorBuffer = public seats held for donors/admins
    //   add <platformID> <name> <days>  add/update a reserved player (days 0 = never)
    //   remove <platformID>             remove a reserved player
    //   list                            show the list + status
    public class ConsoleCmdRbReserve : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return PrismaCompat.Cmds("reserve", new[] { "rb-reserve" }, new[] { "ds", "donorslot", "pc-ds" });
        }
        public override string getDescription() => "CylaLix: manage reserved (donor) slots held open when the server is full.";
        public override string getHelp()
        {
            return
@"Usage:
  rb-reserve enabled <true|false>     enable/disable the reserved-slot gate
  rb-reserve buffer <n>               seats held for donors/admins (DonorBuffer)
  rb-reserve add <platformID> <name> <days>   add/update a reserved player (days=0 = never)
  rb-reserve remove <platformID>      remove a reserved player
  rb-reserve list                     list reserved players + status

Reserved players (and admins at or below the bypass level) can join the held
seats when the public slots are full. The login gate fails OPEN — a bug never
locks anyone out. The Service admin panel is the source of truth on managed servers.";
        }
        public override int DefaultPermissionLevel => 0;

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // With no arguments the full help text is printed.
            if (_params.Count < 1) { Out(getHelp()); return; }
            string sub = _params[0].ToLowerInvariant();
            switch (sub)
            {
                case "enabled":
                    if (_params.Count < 2) { Out("usage: rb-reserve enabled <true|false>"); return; }
                    // Accepts true/on/yes/1 and false/off/no/0 via TryParseBool; anything else is
                    // rejected before SetEnabled runs.
                    if (!TryParseBool(_params[1], out var en)) { Out("expected true or false."); return; }
                    ReservedSlots.SetEnabled(en);
                    Out("[rb-reserve] reserved-slot gate " + (en ? "ENABLED" : "disabled") + ".");
                    break;

                case "buffer":
                    // Short-circuit order matters: the count check guards _params[1], and negative
                    // values are refused before SetBuffer is reached.
                    if (_params.Count < 2 || !int.TryParse(_params[1], out var n) || n < 0)
                    { Out("usage: rb-reserve buffer <n>  (non-negative integer)"); return; }
                    ReservedSlots.SetBuffer(n);
                    Out($"[rb-reserve] buffer set to {n} reserved seat(s).");
                    break;

                case "add":
                {
                    if (_params.Count < 4)
                    { Out("usage: rb-reserve add <platformID> <playerName> <days>  (days=0 = never expires)"); return; }
                    // The name is only the third token, and any tokens after the days argument are
                    // ignored.
                    string id = _params[1], name = _params[2];
                    if (!int.TryParse(_params[3], out var days)) { Out("days must be an integer (0 = never expires)."); return; }
                    ReservedSlots.AddOrUpdate(id, name, days);
                    // The message treats days of zero or below as never expiring; only positive
                    // values are reported with a day count.
                    Out($"[rb-reserve] added/updated {id} ('{name}') — " + (days > 0 ? $"expires in {days} day(s)." : "never expires."));
                    break;
                }

                case "remove":
                    if (_params.Count < 2) { Out("usage: rb-reserve remove <platformID>"); return; }
                    // The boolean from Remove picks between the removed and the not-in-list
                    // message.
                    Out(ReservedSlots.Remove(_params[1]) ? $"[rb-reserve] removed {_params[1]}." : $"[rb-reserve] {_params[1]} was not in the reserved list.");
                    break;

                case "list":
                {
                    var cfg = ReservedSlots.Snapshot();
                    var entries = ReservedSlots.ListEntries();
                    Out($"[rb-reserve] enabled={cfg.Enabled} buffer={cfg.BufferSlots} " +
                        $"adminBypassLevel={cfg.AdminBypassLevel} reserved={entries.Count}");
                    if (entries.Count == 0) { Out("  (no reserved players)"); break; }
                    foreach (var e in entries)
                    {
                        bool expired = false;
                        // An empty or whitespace expiry string is shown as "never" and is never
                        // flagged expired.
                        string exp = "never";
                        if (!string.IsNullOrWhiteSpace(e.ExpiresUtc))
                        {
                            exp = e.ExpiresUtc;
                            // The string is read as UTC with invariant culture. A value that
                            // cannot be parsed is still printed but is not flagged as expired.
                            if (DateTime.TryParse(e.ExpiresUtc, CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
                            {
                                // A value with no time of day parses to midnight and is moved to
                                // 23:59:59 of the same day. So an expiry given as just a date is
                                // flagged only after 23:59:59 UTC on that date, keeping the entry
                                // valid through the whole day.
                                if (dt.TimeOfDay == TimeSpan.Zero) dt = dt.AddDays(1).AddSeconds(-1);
                                expired = dt <= DateTime.UtcNow;
                            }
                        }
                        Out("  " + e.PlatformId + "  '" + e.Label + "'  expires=" + exp + (expired ? "  [EXPIRED]" : ""));
                    }
                    break;
                }

                // Unknown subcommands echo the lowercased name and then the full help.
                default:
                    Out($"unknown subcommand '{sub}'.");
                    Out(getHelp());
                    break;
            }
        }

        private static void Out(string s) => SdtdConsole.Instance.Output(s);

        /// <summary>
        /// Input is trimmed and lowercased first, and null is treated as empty, so null fails and
        /// sets value to false.
        /// </summary>
        private static bool TryParseBool(string s, out bool value)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "on": case "yes": case "1": value = true; return true;
                case "no": case "off": case "false": case "0": value = false; return true;
                default: value = false; return false;
            }
        }
    }
}
