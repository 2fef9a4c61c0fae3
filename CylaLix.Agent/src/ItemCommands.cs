/*
 * Console commands that add items to player inventories or strip items from them, plus two
 * commands that only print that their features are not provided. giveplus passes the parsed item,
 * amount, quality and magnitude to ItemGiver, either for one resolved player or for each online
 * client. rii parses its arguments into a RemovalContext and then takes one of three paths: it
 * fires an action_rb_ GameEvent, it scans a live player's bag, inventory and equipment, or it
 * loads an offline save, strips it and writes it back. The static stack and equipment helpers
 * share one budget by ref, so a requested count spans every container scanned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLix.Agent {
    // giveplus: hand an item to one player or every online player.
    public class ConsoleCmdGivePlus : ConsoleCmdAbstract {
        public override string[] getCommands() { return PrismaCompat.Cmds("giveplus", null, new[] { "giveplus" }); }
        public override string getDescription() { return "CylaLix: queue an item for a player (inventory or ground)."; }
        public override string getHelp() { return "giveplus <player/all> <itemName> <amount> [quality 1-6] [magnitude]"; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
            if (_params.Count < 3) { SdtdConsole.Instance.Output("usage: giveplus <player/all> <item> <amount> [quality] [magnitude]"); return; }
            string itemName = _params[1];
            // Amount is required and must be at least 1. Quality and magnitude are optional, and
            // an unparsable or out-of-range value for either is left null without any error.
            if (!int.TryParse(_params[2], out int amount) || amount <= 0) {
                SdtdConsole.Instance.Output("giveplus: amount must be a positive integer"); return;
            }
            int? quality = null;
            if (_params.Count >= 4 && int.TryParse(_params[3], out int q) && q >= 1 && q <= 6) quality = q;
            int? magnitude = null;
            if (_params.Count >= 5 && int.TryParse(_params[4], out int m) && m > 0) magnitude = m;

            if (_params[0].Equals("all", StringComparison.OrdinalIgnoreCase)) {
                int given = 0;
                // ToList takes a snapshot of the client list before looping. The given counter
                // only counts clients for which ItemGiver reported success, while the reply states
                // the per-player amount.
                foreach (ClientInfo ci in ConnectionManager.Instance.Clients.List.ToList()) {
                    if (ci != null && ItemGiver.Give(ci, itemName, amount, quality, magnitude, out string gerr)) given++;
                }
                SdtdConsole.Instance.Output("giveplus: gave " + amount + "x " + itemName + " to " + given + " online player(s)");
                return;
            }

            // A token that resolves to no online client stops here. A failed give reports
            // ItemGiver's error text.
            ClientInfo target = ConsoleHelper.ParseParamIdOrName(_params[0], true, false);
            if (target == null) { SdtdConsole.Instance.Output("giveplus: player not online: " + _params[0]); return; }
            if (ItemGiver.Give(target, itemName, amount, quality, magnitude, out string err)) {
                SdtdConsole.Instance.Output("giveplus: gave " + amount + "x " + itemName + " to " + target.playerName);
                return;
            }
            SdtdConsole.Instance.Output("giveplus: ERR " + err);
        }
    }

    // rii: strip matching stacks from a player's bag, belt and equipment, count and quality aware.
    // A plain rii (no count, no quality) uses the rb_ GameEvent sequence when the xml ships one.
    public class ConsoleCmdRii : ConsoleCmdAbstract {
        public override string[] getCommands() { return PrismaCompat.Cmds("rii", null, new[] { "rii", "removeinvitem", "pc-removeinvitem" }); }
        public override string getDescription() { return "CylaLix: remove matching item stacks from a player's inventory (count/quality aware)."; }
        public override string getHelp() { return "rii <player/all> <itemName> [count|all] [quality]\n  count omitted = 1, 'all' = every match; quality omitted = any.\nIf count and quality are both omitted AND an rb_ removal sequence exists,\nthe no-relog GameEvent path is used; otherwise a native belt/bag/equipment\nscan removes them (online removal may need a relog to show on the client)."; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
            RemovalContext ctx = new RemovalContext();
            if (_params.Count < 2) { SdtdConsole.Instance.Output("usage: rii <player/all> <item> [count|all] [quality]"); return; }
            string itemName = _params[1];
            // The defaults are one match and any quality. countGiven and qualityGiven record
            // whether the caller narrowed the removal, because either one rules out the GameEvent
            // path below. Example: rii 171 stone all 3 sets removeAll with quality 3.
            ctx.removeAll = false; ctx.count = 1; bool countGiven = false;
            ctx.quality = -1; ctx.qualityGiven = false;
            if (_params.Count >= 3) {
                if (_params[2].Equals("all", StringComparison.OrdinalIgnoreCase)) { ctx.removeAll = true; countGiven = true; }
                else if (int.TryParse(_params[2], out int c) && c > 0) { ctx.count = c; countGiven = true; }
                else { SdtdConsole.Instance.Output("rii: count must be a positive integer or 'all'"); return; }
            }
            if (_params.Count >= 4) {
                if (int.TryParse(_params[3], out int q) && q >= 1 && q <= 6) { ctx.quality = q; ctx.qualityGiven = true; }
                else { SdtdConsole.Instance.Output("rii: quality must be 1-6"); return; }
            }
            ctx.iv = null;
            // Lookup exceptions are swallowed. An unresolved item leaves itemKnown false, which
            // ends the command unless the GameEvent path applies, since that path removes by
            // action name and needs no ItemValue.
            try { ctx.iv = ItemClass.GetItem(itemName, true); } catch { }
            ctx.itemKnown = !V3Compat.IsEmptyItem(ctx.iv);
            ctx.action = "action_rb_" + itemName;
            bool hasSeq = false;
            // The action name is action_rb_ followed by the item name exactly as typed. If the
            // sequence table cannot be read, hasSeq stays false and the native scan is used.
            try { hasSeq = GameEventManager.GameEventSequences.ContainsKey(ctx.action); } catch { }
            ctx.useGameEvent = !countGiven && !ctx.qualityGiven && hasSeq;   // no-relog path (rb xml)
            if (!ctx.itemKnown && !ctx.useGameEvent) { SdtdConsole.Instance.Output("rii: unknown item '" + itemName + "'"); return; }

            if (_params[0].Equals("all", StringComparison.OrdinalIgnoreCase)) {
                // RemoveFor returns -1 on the GameEvent path, where no count is known, so anyCount
                // decides whether the summary can include a total. useGameEvent is fixed for the
                // whole invocation, so either every result is -1 or none is. onlN counts every
                // non-null client, including those whose entity is missing from the player table.
                int onlN = 0, removedN = 0; bool anyCount = false;
                foreach (ClientInfo ci in ConnectionManager.Instance.Clients.List.ToList()) {
                    if (ci == null) continue;
                    GameManager.Instance.World.Players.dict.TryGetValue(ci.entityId, out EntityPlayer zp);
                    int r = ctx.RemoveFor(ci, zp);   // zp null -> RemoveFromPlayer null-guard
                    onlN++;
                    if (r >= 0) { removedN += r; anyCount = true; }
                }
                SdtdConsole.Instance.Output(anyCount
                    ? "rii: removed " + removedN + "x " + itemName + " across " + onlN + " online player(s)."
                    : "rii: removed " + itemName + " from " + onlN + " online player(s).");
                return;
            }

            // An online player is handled exactly as in the all branch. Otherwise the token is
            // treated as an identifier for an offline save file.
            ClientInfo ci2 = PlayerResolve.Online(_params[0], out EntityPlayer ep);
            if (ci2 != null) {
                int r2 = ctx.RemoveFor(ci2, ep);
                SdtdConsole.Instance.Output(r2 >= 0
                    ? "rii: removed " + r2 + "x " + itemName + " from " + ci2.playerName + "."
                    : "rii: removed " + itemName + " from " + ci2.playerName + ".");
                return;
            }

            // offline: find the .ttp, load it, strip from the saved containers.
            if (!ctx.itemKnown) { SdtdConsole.Instance.Output("rii: unknown item '" + itemName + "'"); return; }
            if (!ResetUtil.ResolveOfflineFile(_params[0], out ctx.dir, out ctx.stem, out string serrVar)) {
                SdtdConsole.Instance.Output("rii: " + serrVar); return;
            }
            if (!ResetUtil.LoadOffline(ctx.dir, ctx.stem, out ctx.pdf, out string rerr)) {
                SdtdConsole.Instance.Output("rii: could not load save for " + _params[0] + " (" + rerr + ")"); return;
            }
            ctx.offRemoved = 0; ctx.serr = "";
            ctx.budgetOff = ctx.removeAll ? int.MaxValue : ctx.count;   // shared budget across bag + belt + equipment
            // RemoveOffline records any exception in serr instead of throwing, so the check below
            // is how a failed edit or save surfaces. The ctx fields carry the inputs and results
            // across the MainThread.Run call.
            MainThread.Run(ctx.RemoveOffline);
            if (!string.IsNullOrEmpty(ctx.serr)) { SdtdConsole.Instance.Output("rii: offline save failed (" + ctx.serr + ")"); return; }
            SdtdConsole.Instance.Output("rii: removed " + ctx.offRemoved + "x " + itemName + " from " + ctx.stem + " (offline).");
        }

        // removes up to `budget` matching stacks from `stacks`; updates `budget`, returns units removed.
        // qualityGiven==false -> any quality matches.
        private static int RemoveFromStacks(ItemStack[] stacks, ItemValue iv, int quality, bool qualityGiven, ref int budget) {
            // A stack matches by item type, and then by quality only when one was given; items
            // without quality never match a given quality. Each match gives up at most the
            // remaining budget. Example: budget 5 over [stone 3, wood 8, stone 4] empties slot 0
            // (budget 2), skips the wood, leaves stone 2 in slot 2 and returns 5.
            if (stacks == null || budget <= 0) return 0;
            int removed = 0;
            for (int i = 0; i < stacks.Length && budget > 0; i++) {
                ItemStack st = stacks[i]; ItemValue siv = V3Compat.StackItem(st);
                if (st == null || st.IsEmpty() || siv == null) continue;
                if (V3Compat.ItemType(siv) != V3Compat.ItemType(iv)) continue;
                if (qualityGiven && !(siv.HasQuality && V3Compat.ItemQuality(siv) == quality)) continue;
                int take = Math.Min(V3Compat.StackCount(st), budget);
                int left = V3Compat.StackCount(st) - take;
                removed += take; budget -= take;
                // This writes into the caller's array. A partly taken stack becomes a new stack
                // built from a clone of its item with the remainder; a fully taken one becomes an
                // empty stack.
                stacks[i] = left > 0 ? new ItemStack(siv.Clone(), left) : V3Compat.EmptyStack();
            }
            return removed;
        }

        // strips matching worn/held slots by setting them to an empty item.
        private static int RemoveFromEquipment(Equipment eq, ItemValue iv, int quality, bool qualityGiven, ref int budget) {
            // Each cleared slot counts as one unit against the budget regardless of the item in
            // it, and only when SetEquipmentItem reports success. If the slot count or a slot's
            // item cannot be read, there is nothing removed from it.
            if (eq == null || budget <= 0) return 0;
            int removed = 0; int n;
            try { n = eq.GetSlotCount(); } catch { return 0; }
            for (int s = 0; s < n && budget > 0; s++) {
                ItemValue siv = null; try { siv = eq.GetSlotItem(s); } catch { continue; }
                if (siv == null || V3Compat.ItemType(siv) != V3Compat.ItemType(iv)) continue;
                if (qualityGiven && !(siv.HasQuality && V3Compat.ItemQuality(siv) == quality)) continue;
                try { if (V3Compat.SetEquipmentItem(eq, s, new ItemValue(0, false))) { removed++; budget--; } } catch { }
            }
            return removed;
        }

        // state shared by one rii invocation.
        private sealed class RemovalContext {
            public string action;          // rb GameEvent action name
            public bool itemKnown;          // item resolved
            public bool removeAll;          // strip every match
            public int count;               // matches to strip
            public ItemValue iv;            // resolved item value
            public int quality;             // optional quality filter
            public bool qualityGiven;       // quality specified
            public bool useGameEvent;       // action_rb path taken
            public int offRemoved;          // removed count to report
            public PlayerDataFile pdf;      // offline save file
            public int budgetOff;           // offline removal budget
            public string dir;              // offline save directory
            public string stem;             // offline save file stem
            public string serr;             // offline save error

            internal void RemoveViaAction(ClientInfo ci) {
                try {
                    // Looks the player up again by entity id and fires the action on that entity.
                    // The outcome is not checked and exceptions are dropped, so callers cannot
                    // tell whether anything was removed.
                    if (ci != null && GameManager.Instance.World.Players.dict.TryGetValue(ci.entityId, out EntityPlayer target) && target != null)
                        GameEventManager.Current.HandleAction(action, null, target, false, "", "", false, true, "", null);
                } catch { }
            }

            internal int RemoveFromPlayer(EntityPlayer player) {
                if (player == null || !itemKnown) return 0;
                // Each call starts a fresh budget, so in the all branch every player loses up to
                // count matches. The containers are drained in the order bag, inventory,
                // equipment, so earlier ones use up the budget first. Returns 0 for a null entity
                // or an unknown item.
                int budget = removeAll ? int.MaxValue : count; int removed = 0;
                removed += ConsoleCmdRii.RemoveFromStacks(V3Compat.ContainerItems(V3Compat.EntityBag(player), out bool bagWritable), iv, quality, qualityGiven, ref budget);
                removed += ConsoleCmdRii.RemoveFromStacks(V3Compat.ContainerItems(player.inventory, out bool invWritable), iv, quality, qualityGiven, ref budget);
                removed += ConsoleCmdRii.RemoveFromEquipment(player.equipment, iv, quality, qualityGiven, ref budget);
                if (removed > 0) {
                    try { ItemStack[] cur = V3Compat.ContainerItems(V3Compat.EntityBag(player), out bool _); if (cur != null) V3Compat.SetContainerItems(V3Compat.EntityBag(player), cur); } catch { }   // re-push bag so it persists
                }
                return removed;
            }

            /// <summary>
            /// Uses the path fixed in Execute. A return of -1 marks the GameEvent path; any other
            /// value is the number of units removed natively.
            /// </summary>
            internal int RemoveFor(ClientInfo ci, EntityPlayer player) { if (useGameEvent) { RemoveViaAction(ci); return -1; } return RemoveFromPlayer(player); }

            internal void RemoveOffline() {
                try {
                    // Bag, belt and equipment are scanned in that order against one shared budget.
                    // The file is written back only when something was removed, so a run with no
                    // matches leaves the save untouched.
                    offRemoved += ConsoleCmdRii.RemoveFromStacks(V3Compat.PdfStacks(pdf, "bag"), iv, quality, qualityGiven, ref budgetOff);
                    offRemoved += ConsoleCmdRii.RemoveFromStacks(V3Compat.PdfStacks(pdf, "belt"), iv, quality, qualityGiven, ref budgetOff);
                    offRemoved += ConsoleCmdRii.RemoveFromEquipment(V3Compat.PdfEquipment(pdf), iv, quality, qualityGiven, ref budgetOff);
                    if (offRemoved > 0) V3Compat.SavePlayerData(pdf, dir, stem);
                } catch (Exception en) { serr = en.Message; }
            }
        }
    }

    // Placeholder commands: in-game prefab editing and manual horde spawning are out of scope.
    public class ConsoleCmdRbStubRegion : ConsoleCmdAbstract {
        /// <summary>
        /// Registers names that only print a not-implemented notice. No parameters are read.
        /// </summary>
        public override string[] getCommands() { return PrismaCompat.Cmds("stubprefab", null, new[] { "bcheck", "bdup", "bexport", "fblock", "fblock1", "brender", "brepblock", "bundo", "setbundosize", "rac", "resetadvclaim" }); }
        public override string getDescription() { return "(PrismaCore) in-game prefab editing — not implemented by CylaLix."; }
        public override string getHelp() { return "Not implemented. In-game prefab editing is out of CylaLix's hosting scope. Use the in-game creative menu. (Region resets + falling-block/sleeper control are 'rb-region'.)"; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { SdtdConsole.Instance.Output("[CylaLix] in-game region/prefab editing is intentionally not implemented (out of hosting scope). Use the panel / RegionFixer."); }
    }
    public class ConsoleCmdRbStubSpawn : ConsoleCmdAbstract {
        /// <summary>
        /// Does the same for the spawning names: Execute ignores every argument and prints one
        /// fixed notice.
        /// </summary>
        public override string[] getCommands() { return PrismaCompat.Cmds("stubhorde", null, new[] { "th", "targetedhorde", "mes", "multipleentityspawn", "cs" }); }
        public override string getDescription() { return "(PrismaCore) manual horde/entity spawning — not implemented by CylaLix."; }
        public override string getHelp() { return "Not implemented. Admin horde/entity spawning is out of scope; use the base-game 'spawnentity'/'se' or 'spawnscouts' if needed."; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { SdtdConsole.Instance.Output("[CylaLix] manual horde/entity spawning is not implemented. Use base-game 'spawnentity'/'se'."); }
    }
}
