/*
 * Parses crate coordinates, an item name, a quantity and an optional quality into a
 * TakeCrateRequest. It then runs CrateReader.TakeWithForceLoad on a background task. The console
 * only gets a "started" line. The outcome (found, busy, taken, remaining, error) is written to the
 * server log when the task finishes, and any exception from it is logged as a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CylaLix.Protocol; // Protocol.TakeCrateRequest / TakeCrateResponse.

namespace CylaLix.Agent
{
    /// <summary>
    /// rb-takecrate &lt;x&gt; &lt;y&gt; &lt;z&gt; &lt;itemName&gt; &lt;qty&gt; [quality] — take up to `qty` items from the crate at
    /// world coords (force-loading it if needed). The result, including `remaining`, is logged when done.
    /// </summary>
    public class ConsoleCmdRbTakeCrate : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "rb-takecrate" }; }
        public override string getDescription() { return "CylaLix: remove N of an item from a crate (market take_crate diagnostic)."; }
        public override string getHelp() { return "Usage:\n  rb-takecrate <x> <y> <z> <itemName> <qty> [quality]"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> p, CommandSenderInfo _s)
        {
            if (p.Count < 5) { SdtdConsole.Instance.Output("usage: rb-takecrate <x> <y> <z> <itemName> <qty> [quality]"); return; }
            int x, y, z, qty;
            // All four numeric fields must parse with invariant culture before anything is sent;
            // the item name at p[3] is not checked.
            if (!TryInt(p[0], out x) || !TryInt(p[1], out y) || !TryInt(p[2], out z) || !TryInt(p[4], out qty))
            {
                SdtdConsole.Instance.Output("[rb-takecrate] x, y, z, qty must be integers.");
                return;
            }
            int quality = -1;
            // Quality stays -1 only when no sixth argument is given. An unparsable one becomes 0,
            // because TryParse writes 0 on failure and its result is ignored here.
            if (p.Count >= 6) TryInt(p[5], out quality);
            TakeCrateRequest req = new TakeCrateRequest
            {
                X = x, Y = y, Z = z, ClrIdx = 0, ItemName = p[3], Quality = quality,
                Quantity = qty, ExpectBlock = "cntRgMarketCrate",
            };
            SdtdConsole.Instance.Output("[rb-takecrate] started (item=" + p[3] + " q=" + quality + " want=" + qty +
                ") — result logged when the take/force-load finishes…");

            // The task is not awaited, so Execute returns at once and the result never reaches the
            // console caller.
            Task.Run(async () =>
            {
                try
                {
                    TakeCrateResponse r = await CrateReader.TakeWithForceLoad(req);
                    Log.Out("[rb-takecrate] item=" + p[3] + " q=" + quality + " want=" + qty + " -> found=" + r.Found +
                        " busy=" + r.Busy + " taken=" + r.Taken + " remaining=" + r.Remaining +
                        (string.IsNullOrEmpty(r.Error) ? "" : " error='" + r.Error + "'"));
                }
                catch (Exception e) { Log.Warning("[rb-takecrate] " + e.Message); }
            });
        }

        private static bool TryInt(string s, out int v)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        }
    }
}
