/*
 * Records server-side evidence of where items come from and where they go. Harmony hooks record
 * world pickups, world drops, workstation crafts and client edits to workstation output slots, and
 * turn each into an ItemProvenanceEvent. World actions go out through AgentMod.RaiseItemProvenance
 * under a shared per-second rate limit. Output-slot changes go to
 * ContainerAuditPatch.RecordAcceptedProvenance. Hooks capture state in a prefix and emit only
 * after the original ran, so an aborted or failed action records nothing. ItemValueBlob turns an
 * ItemValue into a Base64 copy of its own binary Write output and back. That copy feeds the
 * variant hash used to match dropped items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using HarmonyLib;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>
    /// Every hook returns early unless Install finished; every hook body swallows its own
    /// exceptions into throttled warnings so game code keeps running.
    /// </summary>
    public static class ItemProvenancePatch
    {
        private const string PatchId = "com.dorvodex.cylalix.item-provenance";
        /// <summary>
        /// Completed exactly once by Install with the final Ready value, whether patching succeeded
        /// or failed; continuations run asynchronously so awaiters never resume inside Install.
        /// </summary>
        private static readonly TaskCompletionSource<bool> Initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Earliest UTC time the next warning may be logged; Warn pushes it one minute ahead each
        /// time it logs.
        /// </summary>
        private static DateTime _warnAfter;
        /// <summary>
        /// Unix second that _rateCount belongs to; AllowRate resets the count when the current
        /// second differs.
        /// </summary>
        private static long _rateSecond;
        private static int _rateCount;
        /// <summary>
        /// Reflected members resolved once in Install and read by SnapshotOutput and Position,
        /// which fall back to null output or a default position when they are unset.
        /// </summary>
        private static MemberInfo _workstationOutput;
        private static MethodInfo _workstationPosition;
        /// <summary>
        /// Per-thread current drop; each DropActionState keeps the previous value in Prior, so
        /// nested drop packets on one thread restore correctly.
        /// </summary>
        [ThreadStatic] private static DropActionState _dropAction;
        public static Task Initialization => Initialized.Task;
        public static bool Ready { get; private set; }

        /// <summary>
        /// Resolves every target before patching anything, so a missing type or method throws
        /// before any hook is live. On any failure all patches under this Harmony id are removed
        /// and Ready stays false. Initialization is completed in both cases.
        /// </summary>
        public static void Install()
        {
            var harmony = new Harmony(PatchId);
            try
            {
                // Workstation hooks rely on ContainerAuditPatch.CurrentSender and its lock checks,
                // so this patch refuses to install without it.
                if (!ContainerAuditPatch.Ready) throw new InvalidOperationException("accepted tile-entity packet context unavailable");
                var collect = AccessTools.TypeByName("NetPackageEntityCollect") ?? throw new TypeLoadException("NetPackageEntityCollect unavailable");
                var drop = AccessTools.TypeByName("NetPackageItemDrop") ?? throw new TypeLoadException("NetPackageItemDrop unavailable");
                var workstationType = AccessTools.TypeByName("TileEntityWorkstation") ?? throw new TypeLoadException("TileEntityWorkstation unavailable");
                var collectProcess = ContainerAuditBinding.RequiredMethod(collect, "ProcessPackage", false, typeof(void), typeof(World), typeof(GameManager));
                var dropProcess = ContainerAuditBinding.RequiredMethod(drop, "ProcessPackage", false, typeof(void), typeof(World), typeof(GameManager));
                var spawn = ContainerAuditBinding.RequiredMethod(typeof(World), nameof(World.SpawnEntityInWorld), false, typeof(void), typeof(Entity));
                var craft = ContainerAuditBinding.RequiredMethod(workstationType, "AddCraftComplete", false, typeof(void), typeof(int), typeof(ItemValue), typeof(string), typeof(string), typeof(int), typeof(int));
                // The reader mode type is looked up under two names so either a top-level or a
                // nested TileEntity type is accepted.
                var readerType = AccessTools.TypeByName("StreamModeRead") ?? AccessTools.TypeByName("TileEntity+StreamModeRead") ?? throw new TypeLoadException("StreamModeRead unavailable");
                var workstationRead = ContainerAuditBinding.RequiredMethod(workstationType, "read", false, typeof(void), typeof(PooledBinaryReader), readerType);
                _workstationOutput = ContainerAuditBinding.RequiredReadableMember(workstationType, "output", typeof(ItemStack[]));
                _workstationPosition = ContainerAuditBinding.RequiredMethod(workstationType, "ToWorldPos", false, typeof(Vector3i));
                // The prefix runs last among prefixes, so it only sees packets other prefixes let
                // through. The finalizer runs first, so it sees the original's exception before
                // other finalizers change it.
                harmony.Patch(collectProcess, prefix: new HarmonyMethod(typeof(ItemProvenancePatch), nameof(CollectPrefix)) { priority = Priority.Last }, finalizer: new HarmonyMethod(typeof(ItemProvenancePatch), nameof(WorldActionFinally)) { priority = Priority.First });
                harmony.Patch(dropProcess, prefix: new HarmonyMethod(typeof(ItemProvenancePatch), nameof(DropPrefix)) { priority = Priority.Last }, finalizer: new HarmonyMethod(typeof(ItemProvenancePatch), nameof(DropFinally)) { priority = Priority.First });
                // World.SpawnEntityInWorld is patched for all spawns; DropSpawnPostfix only acts
                // while a drop packet on the same thread has set _dropAction.
                harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(ItemProvenancePatch), nameof(DropSpawnPostfix)) { priority = Priority.First });
                harmony.Patch(craft, postfix: new HarmonyMethod(typeof(ItemProvenancePatch), nameof(CraftPostfix)) { priority = Priority.First });
                // Prefix and postfix wrap the workstation read so output slots can be snapshotted
                // just before and just after a client update is applied.
                harmony.Patch(workstationRead, prefix: new HarmonyMethod(typeof(ItemProvenancePatch), nameof(WorkstationReadPrefix)) { priority = Priority.Last }, postfix: new HarmonyMethod(typeof(ItemProvenancePatch), nameof(WorkstationReadPostfix)) { priority = Priority.First });
                Ready = true;
                Log.Out("[CylaLix] Item provenance ready: world pickup/drop and workstation craft/output evidence");
            }
            catch (Exception ex)
            {
                Ready = false;
                // Undoes whatever patches were applied before the failure, so no hook runs
                // half-installed.
                try { harmony.UnpatchAll(harmony.Id); }
                catch (Exception cleanup) { Log.Warning("[CylaLix] Item provenance cleanup failed: " + cleanup); }
                Log.Warning("[CylaLix] Item provenance unavailable: " + ex);
            }
            finally { Initialized.TrySetResult(Ready); }
        }

        /// <summary>
        /// One pending world or craft event; coordinates are whole blocks and Items holds the
        /// stacks involved.
        /// </summary>
        private sealed class WorldActionState
        {
            public int X; public int Y; public int Z;
            public string PlatformId = ""; public string Action = ""; public string Evidence = ""; public string Source = ""; public string Recipe = "";
            public ItemProvenanceItem[] Items = Array.Empty<ItemProvenanceItem>();
        }

        /// <summary>
        /// Carries the sender, workstation instance and output snapshot from WorkstationReadPrefix
        /// to its postfix; the postfix re-checks the sender and instance against these.
        /// </summary>
        private sealed class WorkstationReadState
        {
            public ClientInfo Sender; public object Workstation; public Vector3i Position; public ContainerAuditDiff.Count[] Before = Array.Empty<ContainerAuditDiff.Count>(); public string Source = "";
        }

        /// <summary>
        /// Per-drop context shared by DropPrefix, DropSpawnPostfix and DropFinally; Recorded caps a
        /// drop at one event even if several matching entities spawn.
        /// </summary>
        private sealed class DropActionState
        {
            public DropActionState Prior; public World World; public ClientInfo Sender; public int ClientEntityId; public ItemProvenanceItem Requested; public bool Recorded;
        }

        /// <summary>
        /// Runs before the original removes the item entity, so the stack and position are read
        /// while the entity still exists. The state is emitted later by WorldActionFinally.
        /// </summary>
        private static void CollectPrefix(object __instance, object[] __args, out WorldActionState __state)
        {
            __state = null;
            try
            {
                // Only an authoritative world records evidence; a remote world returns null state
                // and nothing is emitted.
                if (!Ready || __args.Length < 1 || !(__args[0] is World world) || world.IsRemote()) return;
                var sender = V3Compat.GetMember(__instance, "Sender") as ClientInfo;
                var playerId = Int(V3Compat.GetMember(__instance, "playerId"));
                var entityId = Int(V3Compat.GetMember(__instance, "entityId"));
                // The packet's player id must match an authenticated sender, and the target must
                // be a non-empty EntityItem in this world.
                if (!Authenticated(sender, playerId) || !(world.GetEntity(entityId) is EntityItem entity) || entity.itemStack == null || entity.itemStack.IsEmpty()) return;
                var position = entity.GetPosition();
                __state = State(sender, "world_pickup", "accepted_world_collect", "world_item", "", position, Item(entity.itemStack));
            }
            catch (Exception ex) { Warn("collect: " + ex.Message); }
        }

        /// <summary>
        /// Always creates a state holding the previous _dropAction and clears the slot. An
        /// unrelated spawn during a rejected drop therefore never matches an outer drop, and
        /// DropFinally can always restore.
        /// </summary>
        private static void DropPrefix(object __instance, object[] __args, bool __runOriginal, out DropActionState __state)
        {
            __state = new DropActionState { Prior = _dropAction };
            _dropAction = null;
            try
            {
                // __runOriginal is checked here because a drop skipped by an earlier prefix would
                // spawn nothing to match.
                if (!Ready || !__runOriginal || __args.Length < 1 || !(__args[0] is World world) || world.IsRemote()) return;
                var sender = V3Compat.GetMember(__instance, "Sender") as ClientInfo;
                var requestedEntity = Int(V3Compat.GetMember(__instance, "entityId"));
                if (!Authenticated(sender, requestedEntity) || !(V3Compat.GetMember(__instance, "itemStack") is ItemStack stack) || stack.IsEmpty()) return;
                __state.World = world; __state.Sender = sender;
                var clientEntity = Int(V3Compat.GetMember(__instance, "clientInstanceId"));
                // A client instance id of -1 is compared as 0 against the spawned entity's
                // clientEntityId.
                __state.ClientEntityId = clientEntity == -1 ? 0 : clientEntity;
                __state.Requested = Item(stack);
                // The slot is set only after all checks pass, so DropSpawnPostfix sees a drop only
                // when it is valid.
                _dropAction = __state;
            }
            catch (Exception ex) { Warn("drop: " + ex.Message); }
        }

        /// <summary>
        /// Restores the outer drop context even when the original throws; the exception is passed
        /// through unchanged.
        /// </summary>
        private static Exception DropFinally(DropActionState __state, Exception __exception)
        {
            if (__state != null) _dropAction = __state.Prior;
            return __exception;
        }

        /// <summary>
        /// Records a drop only when a spawn inside an active drop packet yields the expected item.
        /// The first match sets Recorded, so later spawns in the same packet are ignored.
        /// </summary>
        private static void DropSpawnPostfix(World __instance, Entity __0, bool __runOriginal)
        {
            try
            {
                var action = _dropAction;
                // The spawned entity must be an EntityItem in the same World, registered under its
                // id, owned by the sender and carrying the requested client id. Spawns from
                // anything else are ignored.
                if (!__runOriginal || action == null || action.Recorded || !ReferenceEquals(action.World, __instance) || !(__0 is EntityItem entity) || !ReferenceEquals(__instance.GetEntity(entity.entityId), entity) || entity.belongsPlayerId != action.Sender.entityId || entity.clientEntityId != action.ClientEntityId || entity.itemStack == null || entity.itemStack.IsEmpty()) return;
                var spawned = Item(entity.itemStack);
                // Name, quality and variant hash must match exactly. The count may be at most the
                // requested count: asking for 10 and spawning 7 records 7, while spawning 11
                // records nothing.
                if (spawned.ItemName != action.Requested.ItemName || spawned.Quality != action.Requested.Quality || spawned.Variant != action.Requested.Variant || spawned.Count > action.Requested.Count) return;
                action.Recorded = true;
                Emit(State(action.Sender, "world_drop", "accepted_world_drop", "world_item", "", entity.GetPosition(), spawned));
            }
            catch (Exception ex) { Warn("drop spawn: " + ex.Message); }
        }

        /// <summary>
        /// Emits collect evidence only when the original ran and threw nothing; a blocked or failed
        /// pickup leaves no record.
        /// </summary>
        private static Exception WorldActionFinally(WorldActionState __state, Exception __exception, bool __runOriginal)
        {
            if (__state != null && __exception == null && __runOriginal) Emit(__state);
            return __exception;
        }

        /// <summary>
        /// Expects the six AddCraftComplete arguments: crafter entity id, item, recipe name, two
        /// unread strings and ints, and the crafted count last.
        /// </summary>
        private static void CraftPostfix(object __instance, object[] __args)
        {
            try
            {
                // Crafting is recorded only on the server, and only when the crafter's entity id
                // resolves to a platform id, whether or not the player is connected.
                if (!Ready || __args.Length != 6 || !SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer || !TryIdentity(Int(__args[0]), out var platformId) || !(__args[1] is ItemValue item) || item == null) return;
                var count = Int(__args[5]);
                if (count <= 0) return;
                // Position falls back to (0,0,0) if the reflected call fails, and the event still
                // goes out with that position.
                var position = Position(__instance);
                Emit(new WorldActionState {
                    PlatformId = platformId, Action = "workstation_craft", Evidence = "server_workstation_craft",
                    Source = BlockName(position), Recipe = Safe(__args[2]?.ToString(), 128),
                    X = position.x, Y = position.y, Z = position.z, Items = new[] { Item(item, count) }
                });
            }
            catch (Exception ex) { Warn("craft: " + ex.Message); }
        }

        /// <summary>
        /// Snapshots output only for client reads from a sender holding the workstation's exclusive
        /// lock. Other reads leave state null, so the postfix does nothing.
        /// </summary>
        private static void WorkstationReadPrefix(object __instance, object[] __args, out WorkstationReadState __state)
        {
            __state = null;
            try
            {
                var sender = ContainerAuditPatch.CurrentSender;
                if (!Ready || sender == null || __args.Length != 2 || __args[1]?.ToString() != "FromClient" || !ContainerAuditPatch.OwnsExclusiveLock(__instance, sender.entityId)) return;
                // A null snapshot means the output could not be read safely, and the whole update
                // is skipped.
                var before = SnapshotOutput(__instance);
                if (before == null) return;
                var position = Position(__instance);
                __state = new WorkstationReadState { Sender = sender, Workstation = __instance, Before = before, Position = position, Source = BlockName(position) };
            }
            catch (Exception ex) { Warn("workstation read: " + ex.Message); }
        }

        /// <summary>
        /// Diffs output slots across the applied client update and records removed items as takes
        /// and added items as stores.
        /// </summary>
        private static void WorkstationReadPostfix(object __instance, WorkstationReadState __state, bool __runOriginal)
        {
            try
            {
                // Re-checks that the same sender still holds the exclusive lock on the same
                // instance, so a change in the packet context drops the record.
                if (!__runOriginal || __state == null || !ReferenceEquals(__state.Workstation, __instance) || !ReferenceEquals(ContainerAuditPatch.CurrentSender, __state.Sender) || !ContainerAuditPatch.OwnsExclusiveLock(__instance, __state.Sender.entityId)) return;
                var after = SnapshotOutput(__instance);
                if (after == null) return;
                var changes = ContainerAuditDiff.Compare(__state.Before, after);
                // Changes are split by sign into at most one take event and one store event per
                // update. For example -3 iron and +2 stone yield one take of 3 iron and one store
                // of 2 stone.
                foreach (var side in changes.GroupBy(item => Math.Sign(item.Change)))
                {
                    var take = side.Key < 0;
                    var items = side.Select(item => new ItemProvenanceItem { ItemName = item.ItemName, Quality = item.Quality, Count = Math.Abs(item.Change) }).ToArray();
                    if (items.Length == 0) continue;
                    // These events go straight to the container audit, without Emit's platform-id
                    // check or rate limit.
                    ContainerAuditPatch.RecordAcceptedProvenance(new ItemProvenanceEvent {
                        EventId = Guid.NewGuid().ToString("N"), PlatformId = Id(__state.Sender), TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        Action = take ? "workstation_output_take" : "workstation_output_store", Evidence = "accepted_exclusive_workstation_output_update",
                        Source = __state.Source, X = __state.Position.x, Y = __state.Position.y, Z = __state.Position.z, Items = items
                    });
                }
            }
            catch (Exception ex) { Warn("workstation output: " + ex.Message); }
        }

        /// <summary>
        /// Returns one Count per non-empty slot, or null when output is unreadable, has more than
        /// 256 slots, or holds an item whose name cannot be read. Null makes both read hooks skip
        /// the update.
        /// </summary>
        private static ContainerAuditDiff.Count[] SnapshotOutput(object workstation)
        {
            var value = _workstationOutput == null ? null : ContainerAuditBinding.ReadMember(_workstationOutput, workstation) as ItemStack[];
            if (value == null || value.Length > 256) return null;
            var counts = new List<ContainerAuditDiff.Count>();
            foreach (var slot in value)
            {
                if (slot == null || slot.IsEmpty()) continue;
                var item = V3Compat.StackItem(slot);
                var name = Name(item);
                if (string.IsNullOrEmpty(name)) return null;
                counts.Add(new ContainerAuditDiff.Count { Name = name, Quality = Quality(item), Quantity = V3Compat.StackCount(slot) });
            }
            return counts.ToArray();
        }

        /// <summary>
        /// Floors each coordinate to its block, so x = -3.4 becomes -4, not -3.
        /// </summary>
        private static WorldActionState State(ClientInfo sender, string action, string evidence, string source, string recipe, Vector3 position, params ItemProvenanceItem[] items)
        {
            return new WorldActionState { PlatformId = Id(sender), Action = action, Evidence = evidence, Source = source, Recipe = recipe, X = Mathf.FloorToInt(position.x), Y = Mathf.FloorToInt(position.y), Z = Mathf.FloorToInt(position.z), Items = items };
        }

        /// <summary>
        /// Drops events with no platform id or no items before they use up rate budget.
        /// </summary>
        private static void Emit(WorldActionState state)
        {
            if (string.IsNullOrEmpty(state.PlatformId) || state.Items.Length == 0 || !AllowRate()) return;
            AgentMod.RaiseItemProvenance(new ItemProvenanceEvent { EventId = Guid.NewGuid().ToString("N"), PlatformId = state.PlatformId, TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Action = state.Action, Evidence = state.Evidence, Source = state.Source, Recipe = state.Recipe, X = state.X, Y = state.Y, Z = state.Z, Items = state.Items });
        }

        /// <summary>
        /// Item name, quality, count and variant hash; the hash lets DropSpawnPostfix tell apart
        /// items with the same name and quality.
        /// </summary>
        private static ItemProvenanceItem Item(ItemStack stack) { return Item(V3Compat.StackItem(stack), V3Compat.StackCount(stack)); }
        private static ItemProvenanceItem Item(ItemValue value, int count) { return new ItemProvenanceItem { ItemName = Name(value), Quality = Quality(value), Count = count, Variant = Variant(value) }; }

        /// <summary>
        /// Lowercase hex SHA-256 of the Base64 serialization, always 64 characters. An empty string
        /// means the item could not be serialized, and two such items compare equal.
        /// </summary>
        private static string Variant(ItemValue value)
        {
            try
            {
                var blob = ItemValueBlob.CaptureExact(value);
                if (string.IsNullOrEmpty(blob)) return "";
                using (var sha256 = SHA256.Create()) return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(blob))).Replace("-", "").ToLowerInvariant();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Name is trimmed and cut to 128 characters; any failure gives "".
        /// </summary>
        private static string Name(ItemValue value) { try { return Safe(value?.ItemClass?.GetItemName(), 128); } catch { return ""; } }
        /// <summary>
        /// Items without quality, and failed reads, report quality 0.
        /// </summary>
        private static int Quality(ItemValue value) { try { return value == null || !value.HasQuality ? 0 : V3Compat.ItemQuality(value); } catch { return 0; } }

        /// <summary>
        /// The claimed entity id must be positive, equal the sender's entity id, and map back to
        /// this exact ClientInfo in the connection manager's client list.
        /// </summary>
        private static bool Authenticated(ClientInfo sender, int entityId)
        {
            if (sender == null || entityId <= 0 || sender.entityId != entityId) return false;
            try { return SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(entityId) == sender; }
            catch { return false; }
        }

        /// <summary>
        /// Prefers a connected client's id. If the client is gone, it falls back to persistent
        /// player data: NativeId then PrimaryId, and its readable identifier then combined string.
        /// Returns false when neither gives a value.
        /// </summary>
        private static bool TryIdentity(int entityId, out string platformId)
        {
            platformId = "";
            try
            {
                var sender = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(entityId);
                if (sender != null) platformId = Id(sender);
                if (string.IsNullOrEmpty(platformId))
                {
                    var player = GameManager.Instance?.persistentPlayers?.GetPlayerDataFromEntityID(entityId);
                    var id = V3Compat.GetMember(player, "NativeId") ?? V3Compat.GetMember(player, "PrimaryId");
                    var value = V3Compat.GetMember(id, "ReadablePlatformUserIdentifier")?.ToString() ?? V3Compat.GetMember(id, "CombinedString")?.ToString();
                    platformId = Safe(value, 128);
                }
            }
            catch { }
            return !string.IsNullOrEmpty(platformId);
        }

        /// <summary>
        /// Uses the platform id if present, otherwise the internal id; returns "" on failure, which
        /// Emit treats as unattributed.
        /// </summary>
        private static string Id(ClientInfo sender) { try { return Safe(sender.PlatformId?.ReadablePlatformUserIdentifier ?? sender.InternalId?.ReadablePlatformUserIdentifier, 128); } catch { return ""; } }

        private static Vector3i Position(object workstation)
        {
            try { return _workstationPosition == null ? default : (Vector3i)_workstationPosition.Invoke(workstation, null); }
            catch { return default; }
        }

        /// <summary>
        /// Returns "workstation" if the lookup throws, but "" if the world is not available.
        /// </summary>
        private static string BlockName(Vector3i position)
        {
            try { return Safe(GameManager.Instance?.World?.GetBlock(position).Block.GetBlockName(), 128); }
            catch { return "workstation"; }
        }

        /// <summary>
        /// Allows at most 200 events per UTC second across all Emit callers. The 201st event within
        /// one second is skipped with a throttled warning, and the count resets when the second
        /// changes.
        /// </summary>
        private static bool AllowRate()
        {
            var second = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (_rateSecond != second) { _rateSecond = second; _rateCount = 0; }
            if (++_rateCount <= 200) return true;
            Warn("event rate exceeded; evidence skipped");
            return false;
        }

        /// <summary>
        /// Values that cannot be converted read as 0, which fails the positive-id and
        /// positive-count checks.
        /// </summary>
        private static int Int(object value) { try { return Convert.ToInt32(value); } catch { return 0; } }
        /// <summary>
        /// Trims, then truncates to max, with whitespace-only input turned into "". For example "
        /// forge  " becomes "forge".
        /// </summary>
        private static string Safe(string value, int max) { return string.IsNullOrWhiteSpace(value) ? "" : value.Trim().Substring(0, Math.Min(max, value.Trim().Length)); }
        /// <summary>
        /// Logs at most one warning per minute; warnings in between are discarded, not queued.
        /// </summary>
        private static void Warn(string message) { if (DateTime.UtcNow < _warnAfter) return; _warnAfter = DateTime.UtcNow.AddMinutes(1); Log.Warning("[CylaLix] Item provenance: " + message); }
    }

    /// <summary>
    /// Converts ItemValues to Base64 text of their own binary Write output and rebuilds them
    /// through Read. Write and Read are found by reflection, first the pooled and then the base
    /// binary stream type.
    /// </summary>
    public static class ItemValueBlob
    {
        /// <summary>
        /// Serializes only boosted or modded items, giving magnitude 1; plain items and failures
        /// give magnitude 0 and an empty blob.
        /// </summary>
        public static void Capture(ItemValue iv, out int magnitude, out string blob)
        {
            magnitude = 0; blob = "";
            if (iv == null) return;
            try
            {
                if (!IsBoostedOrModded(iv)) return;
                magnitude = 1; blob = Serialize(iv) ?? "";
            }
            catch { magnitude = 0; blob = ""; }
        }

        /// <summary>
        /// Serializes any item, not just boosted or modded ones; "" on null or failure.
        /// </summary>
        public static string CaptureExact(ItemValue iv)
        {
            if (iv == null) return "";
            try { return Serialize(iv) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// True only if the blob equals the item's current serialization, and rebuilding and
        /// reserializing it gives the same string again, compared ordinally.
        /// </summary>
        public static bool RoundTripsExactly(ItemValue iv, string blob)
        {
            if (iv == null || string.IsNullOrEmpty(blob)) return false;
            try
            {
                if (!string.Equals(blob, CaptureExact(iv), StringComparison.Ordinal)) return false;
                var reconstructed = Rebuild(blob);
                if (reconstructed == null) return false;
                return string.Equals(blob, CaptureExact(reconstructed), StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks a public parameterless HasAnyBoostedStats via reflection, then any non-empty mod.
        /// Each check's failure counts as not boosted, so the result errs toward false.
        /// </summary>
        private static bool IsBoostedOrModded(ItemValue iv)
        {
            try
            {
                var method = iv.GetType().GetMethod("HasAnyBoostedStats", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (method != null && method.Invoke(iv, null) is bool boosted && boosted) return true;
            }
            catch { }
            try
            {
                foreach (var mod in V3Compat.ItemMods(iv, false))
                    if (!V3Compat.IsEmptyItem(mod)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns null if no suitable Write exists or it throws. The warning shows the inner
        /// exception because reflection wraps exceptions thrown by the invoked method.
        /// </summary>
        private static string Serialize(ItemValue iv)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    var writer = new PooledBinaryWriter();
                    writer.SetBaseStream(ms);
                    try
                    {
                        var m = iv.GetType().GetMethod("Write", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(PooledBinaryWriter) }, null)
                            ?? iv.GetType().GetMethod("Write", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(BinaryWriter) }, null);
                        if (m == null) return null;
                        m.Invoke(iv, new object[] { writer });
                        // Flushes before the buffer is copied, so bytes still held by the writer
                        // end up in the blob.
                        writer.Flush();
                    }
                    finally { writer.SetBaseStream(null); }
                    // Runs after the writer is detached; the MemoryStream still holds the written
                    // bytes.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] ItemValueBlob.Serialize: " + (ex.InnerException?.Message ?? ex.Message)); return null; }
        }

        /// <summary>
        /// Reads the Base64 bytes through a public Read; returns null for bad Base64, a missing
        /// Read, any failure, or an empty item.
        /// </summary>
        public static ItemValue Rebuild(string blob)
        {
            if (string.IsNullOrEmpty(blob)) return null;
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(blob)))
                {
                    var reader = new PooledBinaryReader();
                    reader.SetBaseStream(ms);
                    var iv = new ItemValue();
                    try
                    {
                        var m = iv.GetType().GetMethod("Read", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(PooledBinaryReader) }, null)
                            ?? iv.GetType().GetMethod("Read", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(BinaryReader) }, null);
                        if (m == null) return null;
                        m.Invoke(iv, new object[] { reader });
                    }
                    finally { reader.SetBaseStream(null); }
                    // An item that reads back as empty is treated as a failed rebuild.
                    return V3Compat.IsEmptyItem(iv) ? null : iv;
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] ItemValueBlob.Rebuild: " + (ex.InnerException?.Message ?? ex.Message)); return null; }
        }
    }
}
