/*
 * Builds a slot-by-slot inventory answer for one player id. Read first tries the online client:
 * when it has synced player data, PopulateInventory fills belt, bag and equipment from it, and
 * InventorySyncTracker adds a revision number and receive time for each container. Otherwise Read
 * loads the player's .ttp save, whose file stem is found by ResolveStem. The Harmony postfix on
 * NetPackagePlayerInventory.ProcessPackage feeds the tracker each time a client's inventory packet
 * is processed, so the revisions that Read reports follow the packets seen so far. Slot names come
 * from ResolveName's fallback chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Slot-level inventory inspection. Reads a player's belt (hotbar), backpack and equipment
    /// slots — for ONLINE players from their latest synced player data — falling back to the
    /// player's saved .ttp when they're offline. Each occupied slot yields index, name, count and quality.
    /// </summary>
    public static class InventoryReader
    {
        /// <summary>
        /// Returns a response with Found false when the id is empty, when no save file resolves, or
        /// when loading fails. A non-blank savePlatformId replaces platformId only for the offline
        /// stem lookup. An online player whose data has not synced yet gets an early reply with
        /// Found still false, so the offline save is not read for them.
        /// </summary>
        public static PlayerInventoryResponse Read(string platformId, string savePlatformId = null)
        {
            var response = new PlayerInventoryResponse { Found = false };
            if (string.IsNullOrEmpty(platformId)) return response;

            // Online: read the latest synced player data.
            try
            {
                EntityPlayer onlinePlayer;
                var online = PlayerResolve.Online(platformId, out onlinePlayer);
                if (online != null && onlinePlayer != null)
                {
                    // latestPlayerData stays null until the client's data has arrived, so the
                    // reply can only name the player and mark the data as pending.
                    var livePdf = online.latestPlayerData;
                    if (livePdf == null)
                    {
                        response.Source = "live_sync_pending";
                        response.PlayerOnline = true;
                        response.PlayerName = !string.IsNullOrEmpty(online.playerName)
                            ? online.playerName : SafeEntityName(onlinePlayer);
                        return response;
                    }

                    response.Source = "live_entity";
                    response.PlayerOnline = true;
                    // This is the time of the read, not the time the data arrived; the
                    // per-container sync times set below carry that.
                    response.CapturedAtUtc = DateTime.UtcNow;
                    response.PlayerName = !string.IsNullOrEmpty(online.playerName)
                        ? online.playerName : SafeEntityName(onlinePlayer);
                    try
                    {
                        PopulateInventory(response, livePdf);
                    }
                    catch (Exception snapshotEx)
                    {
                        // The partly filled response is discarded and a fresh pending one is
                        // returned, so callers never receive half a snapshot, and Found stays
                        // false.
                        Log.Warning("[CylaLix] InventoryReader (online containers): " + snapshotEx.Message);
                        return new PlayerInventoryResponse
                        {
                            Source = "live_sync_pending",
                            PlayerOnline = true,
                            PlayerName = response.PlayerName,
                            CapturedAtUtc = response.CapturedAtUtc
                        };
                    }
                    // Snapshot copies the tracker state under its lock, so the six values come
                    // from one consistent moment. A client never seen by the patch gets revision 0
                    // and null times.
                    var syncState = InventorySyncTracker.Snapshot(online);
                    response.BeltSyncRevision = syncState.BeltRevision;
                    response.BagSyncRevision = syncState.BagRevision;
                    response.EquipmentSyncRevision = syncState.EquipmentRevision;
                    response.BeltSyncedAtUtc = syncState.BeltReceivedAtUtc;
                    response.BagSyncedAtUtc = syncState.BagReceivedAtUtc;
                    response.EquipmentSyncedAtUtc = syncState.EquipmentReceivedAtUtc;
                    response.Found = true;
                    return response;
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] InventoryReader (online): " + ex.Message); }

            // Offline fallback: read the saved .ttp via the shared TtpScanner.
            try
            {
                // The offline path also runs when the online lookup throws or finds no player.
                var dir = TtpScanner.PlayersDir();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return response;
                // For example, platformId "Steam_123" with a blank savePlatformId searches for
                // stem "Steam_123"; with savePlatformId "123" it searches from "123" instead.
                var stem = ResolveStem(dir, string.IsNullOrWhiteSpace(savePlatformId) ? platformId : savePlatformId);
                if (stem == null) return response;
                var savePath = Path.Combine(dir, stem + ".ttp");

                var pdf = new PlayerDataFile();
                // A throwing Load yields Found false instead of an exception, and bLoaded is
                // checked separately as the loaded flag.
                try { pdf.Load(dir, stem); } catch { return response; }
                if (!pdf.bLoaded) return response;

                response.Source = "saved_ttp";
                response.PlayerOnline = false;
                // For a save, CapturedAtUtc is the file's last write time; if reading that time
                // fails, the field keeps its default.
                try { response.CapturedAtUtc = File.GetLastWriteTimeUtc(savePath); } catch { }
                try { response.PlayerName = pdf.ecd?.entityName ?? ""; } catch { }

                // If this throws, the outer catch logs the error and the response goes back with
                // Source already "saved_ttp" but Found still false.
                PopulateInventory(response, pdf);
                response.Found = true;
            }
            catch (Exception ex) { Log.Warning("[CylaLix] InventoryReader (offline): " + ex.Message); }

            return response;
        }

        /// <summary>
        /// Fills two views of each container: compact InventorySlot arrays that list only occupied
        /// slots, and TtpInspector item lists. The slot counts include empty slots. Both the online
        /// and offline paths use this method, so their responses have the same shape.
        /// </summary>
        private static void PopulateInventory(PlayerInventoryResponse response, PlayerDataFile pdf)
        {
            var belt = V3Compat.PdfStacks(pdf, "belt");
            var bag = V3Compat.PdfStacks(pdf, "bag");
            var eq = V3Compat.PdfEquipment(pdf);
            response.BeltSlotCount = belt != null ? belt.Length : 0;
            response.BagSlotCount = bag != null ? bag.Length : 0;
            response.EquipmentSlotCount = EquipmentSlotCount(eq);
            response.Belt = FromStacks(belt);
            response.Bag = FromStacks(bag);
            response.Equipment = FromEquipment(eq);
            response.BeltItems = TtpInspector.ReadItemStacks(belt);
            response.BagItems = TtpInspector.ReadItemStacks(bag);
            response.EquipmentItems = TtpInspector.ReadEquipment(eq);
        }

        /// <summary>Occupied stack slots as compact name entries (index/name/count/quality).</summary>
        internal static InventorySlot[] FromStacks(ItemStack[] stacks)
        {
            // A null array gives an empty result. Index keeps the position in the original array,
            // so gaps show where empty slots were. For example, stacks [empty, 5 stones, null]
            // yield one entry with Index 1 and Count 5.
            if (stacks == null) return Array.Empty<InventorySlot>();
            var list = new List<InventorySlot>();
            for (int i = 0; i < stacks.Length; i++)
            {
                var s = stacks[i];
                if (s == null || s.IsEmpty()) continue;
                var iv = V3Compat.StackItem(s);
                // A stack whose item value cannot be read is skipped like an empty one.
                if (iv == null) continue;
                list.Add(new InventorySlot
                {
                    Index = i,
                    Count = V3Compat.StackCount(s),
                    ItemName = ResolveName(iv),
                    Quality = iv.HasQuality ? V3Compat.ItemQuality(iv) : 0
                });
            }
            return list.ToArray();
        }

        /// <summary>Occupied equipment slots (all main slots, not just armor). Count is always 1.</summary>
        internal static InventorySlot[] FromEquipment(Equipment eq)
        {
            if (eq == null) return Array.Empty<InventorySlot>();
            // Every slot index from GetSlotCount is visited, and IsEmptyItem decides which are
            // skipped.
            int count = eq.GetSlotCount();
            var list = new List<InventorySlot>();
            for (int i = 0; i < count; i++)
            {
                var iv = eq.GetSlotItem(i);
                if (V3Compat.IsEmptyItem(iv)) continue;
                list.Add(new InventorySlot
                {
                    Index = i, Count = 1, ItemName = ResolveName(iv),
                    Quality = iv.HasQuality ? V3Compat.ItemQuality(iv) : 0
                });
            }
            return list.ToArray();
        }

        internal static int EquipmentSlotCount(Equipment eq)
        {
            // Clamps a negative slot count to 0, so the response never carries one.
            return eq == null ? 0 : Math.Max(0, eq.GetSlotCount());
        }

        internal static string ResolveName(ItemValue iv)
        {
            // Best-effort chain (ItemClass → ItemData.Name → item#N).
            string name;
            try { name = iv.ItemClass?.GetItemName(); if (!string.IsNullOrEmpty(name)) return name; } catch { }
            try { name = ((XMLData.Item.ItemData)iv.ItemClass)?.Name; if (!string.IsNullOrEmpty(name)) return name; } catch { }
            // Looks the class up again by numeric type, trying both name sources on that class;
            // type 0 or below is not looked up.
            try
            {
                int type = V3Compat.ItemType(iv);
                if (type > 0)
                {
                    var cls = ItemClass.GetForId(type);
                    name = cls?.GetItemName();
                    if (!string.IsNullOrEmpty(name)) return name;
                    name = ((XMLData.Item.ItemData)cls)?.Name;
                    if (!string.IsNullOrEmpty(name)) return name;
                }
            }
            catch { }
            // Last resort when every lookup failed or returned empty. For example, type 42 gives
            // "item#42", and type 0 gives an empty string.
            var itemId = V3Compat.ItemType(iv);
            return itemId > 0 ? "item#" + itemId : "";
        }

        private static string SafeEntityName(EntityPlayer player)
        {
            // Gives an empty string when the name is null or reading it throws.
            try { return player.EntityName ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Resolve the .ttp stem. A Steam player's saved stem is "Steam_<id>", but a caller may send
        /// the bare platform id, so accept several spellings and fall back to a scan over stems
        /// (also matching the id portion after the platform prefix).
        /// </summary>
        private static string ResolveStem(string dir, string platformId)
        {
            // 1. The id exactly as given (covers ids that have no prefix).
            if (File.Exists(Path.Combine(dir, platformId + ".ttp"))) return platformId;
            // 2. Steam save stem, when the caller passed the bare numeric id.
            if (!platformId.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase))
            {
                var steam = "Steam_" + platformId;
                if (File.Exists(Path.Combine(dir, steam + ".ttp"))) return steam;
            }
            // 3. Scan over stems, comparing the whole stem and its post-underscore id.
            try
            {
                // shortId drops everything up to the first underscore: "Steam_123" gives "123",
                // and "123" stays "123". The check us > 0 leaves an id that starts with an
                // underscore whole.
                var shortId = platformId;
                int us = platformId.IndexOf('_');
                if (us > 0) shortId = platformId.Substring(us + 1);
                foreach (var f in Directory.GetFiles(dir, "*.ttp"))
                {
                    var stem = Path.GetFileNameWithoutExtension(f);
                    if (stem == platformId) return stem;
                    // Each stem is cut the same way, so "Steam_123.ttp" matches both "Steam_123"
                    // and "123", and a stem without an underscore is compared whole. The first
                    // match in GetFiles order wins.
                    int p = stem.IndexOf('_');
                    if ((p > 0 ? stem.Substring(p + 1) : stem) == shortId) return stem;
                }
            }
            catch { }
            // Null means no save was found, and Read then returns Found false.
            return null;
        }
    }

    /// <summary>
    /// Per-client revision numbers and receive times for each container. A revision of 0 with a
    /// null time means no packet has been recorded for that container. Instances held by the
    /// tracker are guarded by locking the instance itself.
    /// </summary>
    internal sealed class InventorySyncState
    {
        public long BeltRevision;
        public long BagRevision;
        public long EquipmentRevision;
        public DateTime? BeltReceivedAtUtc;
        public DateTime? BagReceivedAtUtc;
        public DateTime? EquipmentReceivedAtUtc;
    }

    internal static class InventorySyncTracker
    {
        /// <summary>
        /// Weak keys let an entry go away together with its ClientInfo, so departed clients need no
        /// explicit removal.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ClientInfo, InventorySyncState> States =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ClientInfo, InventorySyncState>();
        /// <summary>
        /// One counter shared by all clients, so revisions rise across the whole server rather than
        /// per player.
        /// </summary>
        private static long _revision;

        internal static InventorySyncState Snapshot(ClientInfo client)
        {
            // GetOrCreateValue creates an empty state for an unseen client, so the copy is never
            // built from null.
            var state = States.GetOrCreateValue(client);
            lock (state)
            {
                return new InventorySyncState
                {
                    BeltRevision = state.BeltRevision,
                    BagRevision = state.BagRevision,
                    EquipmentRevision = state.EquipmentRevision,
                    BeltReceivedAtUtc = state.BeltReceivedAtUtc,
                    BagReceivedAtUtc = state.BagReceivedAtUtc,
                    EquipmentReceivedAtUtc = state.EquipmentReceivedAtUtc
                };
            }
        }

        /// <summary>
        /// Does nothing for a null client or when no container flag is set, so no revision number
        /// is used up. All containers flagged in one call share one revision and one timestamp: a
        /// packet with belt and bag recorded at counter 7 sets both BeltRevision and BagRevision to
        /// 7.
        /// </summary>
        internal static void Record(ClientInfo client, bool belt, bool bag, bool equipment)
        {
            if (client == null || (!belt && !bag && !equipment)) return;
            // Incremented atomically outside the per-client lock because the counter is shared by
            // every client.
            long revision = System.Threading.Interlocked.Increment(ref _revision);
            var now = DateTime.UtcNow;
            var state = States.GetOrCreateValue(client);
            lock (state)
            {
                if (belt) { state.BeltRevision = revision; state.BeltReceivedAtUtc = now; }
                if (bag) { state.BagRevision = revision; state.BagReceivedAtUtc = now; }
                if (equipment) { state.EquipmentRevision = revision; state.EquipmentReceivedAtUtc = now; }
            }
        }
    }

    // This passive hook advances per-player sync revisions/timestamps only. It writes no
    // components and sends no packets.
    [HarmonyPatch(typeof(NetPackagePlayerInventory), "ProcessPackage")]
    internal static class NetPackagePlayerInventorySyncPatch
    {
        /// <summary>
        /// Runs after ProcessPackage has handled the packet. A container counts as synced when
        /// either of its two member names reads non-null on the packet.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(NetPackagePlayerInventory __instance)
        {
            // Exceptions are caught and logged so they do not escape into the patched
            // ProcessPackage call.
            try
            {
                var sender = __instance?.Sender;
                bool belt = V3Compat.GetMember(__instance, "toolbelt") != null || V3Compat.GetMember(__instance, "inventoryData") != null;
                bool bag = V3Compat.GetMember(__instance, "bag") != null || V3Compat.GetMember(__instance, "bagData") != null;
                bool equipment = V3Compat.GetMember(__instance, "equipment") != null || V3Compat.GetMember(__instance, "equipmentData") != null;
                // A null sender reaches Record, which ignores it.
                InventorySyncTracker.Record(sender, belt, bag, equipment);
            }
            catch (Exception ex) { Log.Warning("[CylaLix] inventory sync tracker: " + ex.Message); }
        }
    }
}
