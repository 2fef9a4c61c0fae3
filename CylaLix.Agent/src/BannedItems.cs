/*
 * Keeps a list of banned item names, each with a permission threshold, loads and saves it as JSON,
 * and checks player inventories against it. The live config sits in one shared field guarded by a
 * lock. Load and Save move it between disk and memory, and Apply, AddItem, RemoveItem and
 * SetBlockUtf8Names change it. OnPlayerSpawned runs the join check: a name check, then ScanOnline,
 * which goes through ScanInventory and produces hits that Enforce acts on. Enforce can also call
 * StripOffline, which edits the player's saved file through the StripStacks and StripEquipment
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    // Server-side enforcement of banned items. A player's inventory is scanned on
    // spawn. Each banned stack triggers the configured action: warn (chat), remove,
    // kick, ban or a custom console command.
    //
    // Config file: modFolder/bannedItems.json; shape:
    //   {
    //     "enabled": true,
    //     "action": "warn|remove|kick|ban|command",          // action to apply
    //     "items": { "drugCocaine": 0, "modArmor": 3 }       // itemName -> highest perm level allowed to carry it
    //   }
    // A player whose admin-permission LEVEL is strictly greater than an item's
    // threshold is not allowed to carry it. Threshold 0 bans everyone except
    // level-0 admins, and a larger threshold exempts more staff.
    // ---------------------------------------------------------------- banned items
    public static class BannedItems
    {
        /// <summary>
        /// Deserialized straight from bannedItems.json, and Save serializes it back in the same
        /// shape.
        /// </summary>
        public sealed class Config
        {
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            /// <summary>
            /// When set, OnPlayerSpawned kicks players whose names contain any character above 127,
            /// and no item scan follows.
            /// </summary>
            [JsonProperty("blockUtf8Names")] public bool BlockUtf8Names { get; set; }
            [JsonProperty("action")] public string Action { get; set; } = "warn";
            [JsonProperty("banDuration")] public string BanDuration { get; set; } = ""; // for action == "ban": duration ("48 hours"); blank/"perm" for permanent.
            [JsonProperty("command")] public string Command { get; set; } = "";     // for action == "command": command to run ({steamid},{name},{eid},{items}).
            /// <summary>
            /// Load and Apply rebuild this dictionary with a case-insensitive comparer, so
            /// "ModArmor" and "modArmor" are treated as one key.
            /// </summary>
            [JsonProperty("items")]
            public Dictionary<string, int> Items { get; set; }
                = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The three paths are set once by Initialize, and Load reads them in this order.
        /// </summary>
        static string _primaryPath;      // modFolder/bannedItems.json (read first)
        static string _backupPath;       // data-folder copy (fallback)
        static string _legacyBackupPath; // legacy server-root location (read only)
        /// <summary>
        /// Starts as a default Config with Enabled false, so nothing is enforced until a file loads
        /// or Apply runs.
        /// </summary>
        static Config _cfg = new Config();
        /// <summary>
        /// Guards reads and swaps of _cfg; file I/O in Save happens outside it.
        /// </summary>
        static readonly object _sync = new object();

        // A banned stack found in an inventory.
        public sealed class Hit
        {
            /// <summary>
            /// Holds the slot's item name as reported by the inventory reader, which is the name
            /// looked up in Config.Items.
            /// </summary>
            public string ItemName = "";
            public int    Count;
            public string Location = ""; // belt/bag/equipment
            public int    RequiredPerm; // the threshold that item demands
        }

        /// <summary>
        /// Must run before Load or Save do anything useful: until the paths are set, both skip
        /// every entry as null.
        /// </summary>
        public static void Initialize(string modFolder)
        {
            try
            {
                _primaryPath      = Path.Combine(modFolder, "bannedItems.json");
                _backupPath       = CylaLixPaths.DataFile(modFolder, "bannedItems.json");
                _legacyBackupPath = CylaLixPaths.LegacyServerRootFile(modFolder, "bannedItems.json");
                Load();
                var snap = Snapshot();
                Log.Out($"[CylaLix] BannedItems ready: enabled={snap.Enabled} action={snap.Action} items={snap.Items.Count}");
            }
            catch (Exception e) { Log.Warning("[CylaLix] BannedItems init failed: " + e.Message); }
        }

        /// <summary>
        /// The first path that exists and deserializes to a non-null object wins, and the loop
        /// stops there. If every file is missing or fails, _cfg keeps its previous value. A file
        /// whose item keys differ only by case makes the dictionary rebuild throw; the catch logs
        /// it and moves on to the next path.
        /// </summary>
        public static void Load()
        {
            lock (_sync)
            {
                foreach (var path in new[] { _primaryPath, _backupPath, _legacyBackupPath })
                {
                    try
                    {
                        if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                        var c = JsonConvert.DeserializeObject<Config>(File.ReadAllText(path));
                        if (c != null) { c.Items = new Dictionary<string, int>(c.Items ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase); _cfg = c; return; }
                    }
                    catch (Exception e) { Log.Warning("[CylaLix] BannedItems load (" + path + "): " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Writes the same JSON to the primary and data-folder paths only, never to the legacy
        /// location. A failed write to one path is logged and does not stop the other.
        /// </summary>
        public static void Save()
        {
            string json;
            lock (_sync) json = JsonConvert.SerializeObject(_cfg, Formatting.Indented);
            foreach (var path in new[] { _primaryPath, _backupPath })
            {
                try
                {
                    if (string.IsNullOrEmpty(path)) continue;
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(path, json);
                }
                catch (Exception e) { Log.Warning("[CylaLix] BannedItems save (" + path + "): " + e.Message); }
            }
        }

        /// <summary>
        /// Returns the live instance, not a copy, so edits made in place by AddItem, RemoveItem or
        /// SetBlockUtf8Names are visible through a snapshot taken earlier. Apply swaps in a
        /// different object instead.
        /// </summary>
        public static Config Snapshot() { lock (_sync) return _cfg; }
        public static bool Enabled { get { lock (_sync) return _cfg.Enabled; } }

        // Replace the whole config and persist to bannedItems.json.
        public static void Apply(Config cfg)
        {
            if (cfg == null) return;
            // Unlike in Load, a case-only duplicate key here throws out to the caller before
            // anything is stored.
            cfg.Items = new Dictionary<string, int>(cfg.Items ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
            lock (_sync) _cfg = cfg;
            Save();
        }

        // Returns the banned stacks an inventory contains, excluding stacks the
        // player is allowed to carry (perm level <= item's threshold).
        public static List<Hit> ScanInventory(CylaLix.Protocol.PlayerInventoryResponse inv, int playerPerm)
        {
            var hits = new List<Hit>();
            var cfg = Snapshot();
            // A local function that captures hits and cfg. Every matching slot adds its own Hit,
            // so two stacks of the same item give two entries.
            void Check(IList<InventorySlot> slots, string loc)
            {
                if (slots == null) return;
                foreach (var s in slots)
                {
                    if (s == null || string.IsNullOrEmpty(s.ItemName)) continue;
                    if (!cfg.Items.TryGetValue(s.ItemName, out int threshold)) continue; // not banned
                    // Example with modArmor at threshold 3: a player at level 2 is skipped, while
                    // one at level 5 gets a hit with RequiredPerm 3.
                    if (playerPerm <= threshold) continue;                               // exempt (staff)
                    hits.Add(new Hit { ItemName = s.ItemName, Count = s.Count, Location = loc, RequiredPerm = threshold });
                }
            }
            // Returns before scanning when there are no banned items, so an empty config never
            // touches the slots.
            if (inv == null || cfg.Items.Count == 0) return hits;
            Check(inv.Belt, "belt");
            Check(inv.Bag, "bag");
            Check(inv.Equipment, "equipment");
            return hits;
        }

        public static int GetPermLevel(ClientInfo ci)
        {
            // If the lookup throws, 1000 is returned. That value is above any threshold under
            // 1000, so those items count as hits.
            try { return GameManager.Instance.adminTools.Users.GetUserPermissionLevel(ci); }
            catch { return 1000; }
        }

        // Scan an online entity's live inventory.
        public static List<Hit> ScanOnline(ClientInfo ci)
        {
            if (ci == null) return new List<Hit>();
            // When the client has no platform id, an empty string is passed to the inventory
            // reader.
            return ScanInventory(InventoryReader.Read(ci.PlatformId?.ReadablePlatformUserIdentifier ?? "", null), GetPermLevel(ci));
        }

        // Scan a player's inventory by platform id. Outputs the player's online
        // state, perm level and name.
        public static List<Hit> ScanByPlatformId(string platformId, out bool online, out int permLevel, out string playerName)
        {
            online = false; permLevel = 1000; playerName = "";
            ClientInfo ci = null;
            // Matches the id against either the platform id or the internal id. If enumerating the
            // clients throws, the player is treated as offline.
            try { ci = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.List.FirstOrDefault(c => c?.PlatformId?.ReadablePlatformUserIdentifier == platformId || c?.InternalId?.ReadablePlatformUserIdentifier == platformId); } catch { }
            var inv = InventoryReader.Read(platformId, null);
            playerName = inv?.PlayerName ?? "";
            // Offline players keep permLevel 1000, so only items whose threshold is 1000 or more
            // are exempt for them.
            if (ci != null) { online = true; permLevel = GetPermLevel(ci); }
            return ScanInventory(inv, permLevel);
        }

        // Apply the configured action to an online player holding banned stacks.
        public static void Enforce(ClientInfo ci, EntityPlayer player, List<Hit> hits)
        {
            if (ci == null || hits == null || hits.Count == 0) return;
            var cfg = Snapshot();
            string itemsSummary = string.Join(", ", hits.Select(h => $"{h.Count}x {h.ItemName}"));
            Log.Out($"[CylaLix] BannedItems: {ci.playerName} ({ci.PlatformId?.CombinedString}) holds banned: {itemsSummary} → action={cfg.Action}");

            // Matching is case-insensitive, and any value not handled below falls to the default
            // branch, which only warns.
            string action = (cfg.Action ?? "warn").ToLowerInvariant();

            string steamId = ci.PlatformId?.ReadablePlatformUserIdentifier ?? ci.InternalId?.ReadablePlatformUserIdentifier ?? "";
            // Used only by the offline strip below. Item names that appear in several hits
            // collapse to one entry.
            var bannedNames = new HashSet<string>(hits.Select(h => h.ItemName), StringComparer.OrdinalIgnoreCase);

            switch (action)
            {
                case "ban":
                    string steam = ci.PlatformId?.ReadablePlatformUserIdentifier ?? ci.InternalId?.ReadablePlatformUserIdentifier ?? "";
                    // goto leaves action as "ban", but steamId is empty in this case too, so the
                    // offline strip at the end is skipped.
                    if (string.IsNullOrEmpty(steam)) { Log.Warning("[CylaLix] BannedItems action=ban but no platform id — falling back to kick."); goto case "kick"; }
                    string duration = (cfg.BanDuration ?? "").Trim();
                    // A blank value, "perm" or "permanent" becomes the fixed long duration; any
                    // other text is passed to the console command unchanged.
                    if (duration.Length == 0 || duration.Equals("perm", StringComparison.OrdinalIgnoreCase) || duration.Equals("permanent", StringComparison.OrdinalIgnoreCase)) duration = "9999 years";
                    string cmd = $"ban add {steam} {duration} \"Banned item(s) detected: {itemsSummary}\"";
                    try { SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(cmd, null); Log.Out($"[CylaLix] BannedItems banned {ci.playerName} ({steam}) for {duration}: {itemsSummary}"); }
                    catch (Exception e) { Log.Warning("[CylaLix] BannedItems ban '" + cmd + "' failed: " + e.Message); }
                    break;
                case "command":
                    string template = (cfg.Command ?? "").Trim();
                    // An empty template is handled exactly like the default warn. The strip
                    // condition below checks the template again so that this case skips the strip
                    // as well.
                    if (template.Length == 0) { Log.Warning("[CylaLix] BannedItems action=command but no command configured — falling back to warn."); Warn(ci, "You are holding banned item(s): " + itemsSummary); break; }
                    string steamCmd = ci.PlatformId?.ReadablePlatformUserIdentifier ?? ci.InternalId?.ReadablePlatformUserIdentifier ?? "";
                    // Only {name} is cleaned, by dropping double quotes and semicolons. {steamid},
                    // {eid} and {items} are inserted as they are.
                    string expanded = template
                        .Replace("{steamid}", steamCmd)
                        .Replace("{name}", (ci.playerName ?? "").Replace("\"", "").Replace(";", ""))
                        .Replace("{eid}", ci.entityId.ToString())
                        .Replace("{items}", itemsSummary);
                    try { SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(expanded, null); Log.Out($"[CylaLix] BannedItems ran command for {ci.playerName}: {expanded}"); }
                    catch (Exception e) { Log.Warning("[CylaLix] BannedItems command '" + expanded + "' failed: " + e.Message); }
                    break;
                case "kick":
                    try { GameUtils.KickPlayerForClientInfo(ci, new GameUtils.KickPlayerData(GameUtils.EKickReason.ManualKick, 0, default, "Banned item(s) detected: " + itemsSummary)); }
                    catch (Exception e) { Log.Warning("[CylaLix] BannedItems kick failed: " + e.Message); }
                    break;
                case "remove":
                    var removedHits = new List<Hit>();
                    // With no entity, nothing is removed, and every hit is reported in the "still
                    // holding" warning.
                    if (player != null)
                    {
                        foreach (var h in hits)
                        {
                            try
                            {
                                // Removal only works for items that have a matching game-event
                                // sequence named "action_rb_<item>". Items without one are left in
                                // place, and the player is warned that they still hold them.
                                string evt = "action_rb_" + h.ItemName;
                                if (GameEventManager.GameEventSequences.ContainsKey(evt))
                                {
                                    GameEventManager.Current.HandleAction(evt, null, player, false, "", "", false, true, "", null);
                                    removedHits.Add(h);
                                }
                            }
                            catch (Exception e) { Log.Warning("[CylaLix] BannedItems remove failed for " + h.ItemName + ": " + e.Message); }
                        }
                    }
                    // Hit does not override equality, so this compares references, which works
                    // because removedHits holds the very objects taken from hits.
                    var keptHits = hits.Where(x => !removedHits.Contains(x)).ToList();
                    if (removedHits.Count > 0) Warn(ci, "Banned item(s) removed from your inventory: " + string.Join(", ", removedHits.Select(x => $"{x.Count}x {x.ItemName}")));
                    if (keptHits.Count > 0) Warn(ci, "You are holding banned item(s): " + string.Join(", ", keptHits.Select(x => $"{x.Count}x {x.ItemName}")));
                    break;
                default:
                    Warn(ci, "You are holding banned item(s): " + itemsSummary);
                    break;
            }

            // A ban/kick/command may disconnect the player, so also strip the banned
            // stacks from their offline save so they don't just carry them in on the
            // next login.
            if ((action == "ban" || action == "kick" || (action == "command" && (cfg.Command ?? "").Trim().Length > 0)) && !string.IsNullOrEmpty(steamId) && bannedNames.Count > 0)
            {
                try { StripOffline(steamId, bannedNames); }
                catch (Exception e) { Log.Warning("[CylaLix] BannedItems StripOffline failed: " + e.Message); }
            }
        }

        // Remove the given item names from a player's saved inventory (bag/belt/
        // equipment) on disk. Backs up the .ttp first.
        static void StripOffline(string platformId, HashSet<string> bannedNames)
        {
            // The .ttp file is backed up before loading it, so a backup exists even if the load or
            // the strip fails afterwards.
            if (!ResetUtil.ResolveOfflineFile(platformId, out var dir, out var stem, out var resolveErr))
            { Log.Out($"[CylaLix] BannedItems StripOffline: no save for {platformId} ({resolveErr}) — nothing to strip."); return; }
            ResetUtil.BackupTtp(dir, stem);
            if (!ResetUtil.LoadOffline(dir, stem, out var pdf, out var loadErr))
            { Log.Warning($"[CylaLix] BannedItems StripOffline: could not load {stem} ({loadErr})."); return; }

            int removed = 0;
            MainThread.Run(() =>
            {
                // The save call comes after all three strips, so if StripEquipment throws, the
                // belt and bag changes made in memory are not written to disk.
                removed += StripStacks(V3Compat.PdfStacks(pdf, "belt"), bannedNames);
                removed += StripStacks(V3Compat.PdfStacks(pdf, "bag"), bannedNames);
                removed += StripEquipment(V3Compat.PdfEquipment(pdf), bannedNames); // throws if unavailable
                if (removed > 0) V3Compat.SavePlayerData(pdf, dir, stem);
            });

            Log.Out($"[CylaLix] BannedItems: stripped {removed} banned stack(s) from {stem}'s offline save so they aren't re-banned on next login.");
        }

        /// <summary>
        /// Works in place: each matching slot in the given array is set to an empty stack. Matching
        /// uses the resolved item name against the case-insensitive set. The return value counts
        /// stacks, not items.
        /// </summary>
        static int StripStacks(ItemStack[] stacks, HashSet<string> bannedNames)
        {
            if (stacks == null) return 0;
            int c = 0;
            for (int i = 0; i < stacks.Length; i++)
            {
                var s = stacks[i];
                if (s == null || s.IsEmpty() || V3Compat.StackItem(s) == null) continue;
                string name = InventoryReader.ResolveName(V3Compat.StackItem(s));
                if (string.IsNullOrEmpty(name) || !bannedNames.Contains(name)) continue;
                stacks[i] = V3Compat.EmptyStack();
                c++;
            }
            return c;
        }

        static int StripEquipment(Equipment eq, HashSet<string> bannedNames)
        {
            // Throws rather than returning 0, so StripOffline never saves a file whose equipment
            // could not be checked.
            if (eq == null) throw new InvalidOperationException("Saved equipment is unavailable.");

            int slots = eq.GetSlotCount();
            int removed = 0;
            for (int i = 0; i < slots; i++)
            {
                var iv = eq.GetSlotItem(i);
                if (V3Compat.IsEmptyItem(iv)) continue;
                string name = InventoryReader.ResolveName(iv);
                if (string.IsNullOrEmpty(name) || !bannedNames.Contains(name)) continue;
                // A failed set throws partway through the loop, and the slots already cleared stay
                // cleared in memory only, since the caller does not save after an exception.
                if (!V3Compat.SetSavedEquipmentItem(eq, i, V3Compat.EmptyItem()))
                    throw new InvalidOperationException("Saved equipment cannot be stripped safely.");
                removed++;
            }
            return removed;
        }

        static void Warn(ClientInfo ci, string message)
        {
            try
            {
                // Sent as a whisper to the one entity id, with the bot name in front, so other
                // players do not see it.
                GameManager.Instance.ChatMessageServer(ci, EChatType.Whisper, -1,
                    "[" + ChatModConfig.BotName + "] " + message, new List<int> { ci.entityId },
                    EMessageSender.Server, GeneratedTextManager.BbCodeSupportMode.SupportedAndStripped);
            }
            catch (Exception e) { Log.Warning("[CylaLix] BannedItems warn failed: " + e.Message); }
        }

        // Join-time check: non-ASCII name kick, then the banned-item scan.
        public static void OnPlayerSpawned(ClientInfo ci)
        {
            if (ci == null) return;
            // Skipped entirely when the Prisma integration is active.
            if (PrismaCompat.Enabled) return;

            var cfg = Snapshot();
            // The name check happens only when ChatModConfig.HaveConfig is false, and it runs even
            // when item enforcement is disabled.
            if (!ChatModConfig.HaveConfig && cfg.BlockUtf8Names && HasNonAscii(ci.playerName))
            {
                try { GameUtils.KickPlayerForClientInfo(ci, new GameUtils.KickPlayerData(GameUtils.EKickReason.ManualKick, 0, default, "Your player name contains disallowed characters.")); Log.Out("[CylaLix] BannedItems: kicked " + ci.playerName + " (" + ci.PlatformId?.CombinedString + ") for a non-ASCII name."); }
                catch (Exception e) { Log.Warning("[CylaLix] BannedItems utf8-kick failed: " + e.Message); }
                // A kicked player is not scanned for items.
                return;
            }

            if (!cfg.Enabled || cfg.Items.Count == 0) return;

            try
            {
                var hits = ScanOnline(ci);
                if (hits.Count == 0) return;

                EntityPlayer ep = null;
                // A failed lookup leaves ep null, and Enforce still runs; only the remove action
                // depends on it.
                try { GameManager.Instance.World.Players.dict.TryGetValue(ci.entityId, out ep); } catch { }
                Enforce(ci, ep, hits);
            }
            catch (Exception e) { Log.Warning("[CylaLix] BannedItems scan-on-spawn failed: " + e.Message); }
        }

        /// <summary>
        /// Checks each UTF-16 char code. Example: "José" gives true because 'é' is 233. Null or
        /// empty gives false.
        /// </summary>
        static bool HasNonAscii(string s) { if (string.IsNullOrEmpty(s)) return false; foreach (char c in s) if (c > 127) return true; return false; }
        public static void SetBlockUtf8Names(bool on) { lock (_sync) _cfg.BlockUtf8Names = on; Save(); }

        /// <summary>
        /// Overwrites any existing threshold for the same name, ignoring case, and saves right
        /// away.
        /// </summary>
        public static void AddItem(string item, int minPermLevel)
        {
            if (string.IsNullOrEmpty(item)) return;
            lock (_sync) _cfg.Items[item] = minPermLevel;
            Save();
        }

        public static bool RemoveItem(string item)
        {
            // Saves only when something was actually removed. Dictionary.Remove throws on a null
            // key, and this method does not check for one.
            bool removed; lock (_sync) removed = _cfg.Items.Remove(item); if (removed) Save(); return removed;
        }
    }
}
