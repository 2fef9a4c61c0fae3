/*
 * Hooks the server's handling of client tile-entity packets to record how a client's storage
 * updates change a container's contents, but only while that client holds the container's
 * exclusive lock. Install resolves game types and members by reflection, choosing between a
 * LockManager-based lock lookup and a legacy GameManager dictionary, then patches the packet
 * handler and the storage Read method with Harmony. PacketPrefix opens a per-thread context for an
 * accepted packet; ReadPrefix snapshots the storage before a client-originated read and
 * ReadPostfix diffs it afterwards into that context. PacketFinally hands collected events to
 * AgentMod only when the handler finished without an exception. A per-second packet cap,
 * per-packet event caps and a once-a-minute warning throttle bound the work.
 */
using CylaLix.Protocol;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace CylaLix.Agent
{
    public static class ContainerAuditPatch
    {
        /// <summary>
        /// Harmony owner id; cleanup passes it to UnpatchAll so only this id's patches are removed.
        /// </summary>
        private const string PatchId = "com.dorvodex.cylalix.container-audit";
        /// <summary>
        /// Context of the accepted packet being handled on this thread; null means reads on this
        /// thread are not observed.
        /// </summary>
        [ThreadStatic] private static PacketContext _packet;
        /// <summary>
        /// Completed once by Install's finally with the final Ready value;
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside Install.
        /// </summary>
        private static readonly TaskCompletionSource<bool> Initialized = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Fixed one-second window: the Unix second being counted and how many packets were
        /// accepted in it.
        /// </summary>
        private static long _rateSecond;
        private static int _rateCount;
        /// <summary>
        /// Warn drops messages until this UTC time.
        /// </summary>
        private static DateTime _warnAfter;
        /// <summary>
        /// Used by the LockManager path together with _exclusiveLockLookup and _singleLocks.
        /// </summary>
        private static MethodInfo _lockManagerGetter;
        private static MethodInfo _exclusiveLockLookup;
        private static MethodInfo _storagePosition;
        private static FieldInfo _singleLocks;
        /// <summary>
        /// Used by the legacy path together with _storageParent; OwnsExclusiveLock chooses this
        /// path when both are set.
        /// </summary>
        private static MemberInfo _legacyLocks;
        private static MemberInfo _storageParent;

        public static Task Initialization => Initialized.Task;
        public static bool Ready { get; private set; }

        public static void Install()
        {
            var harmony = new HarmonyLib.Harmony(PatchId);
            try
            {
                // TypeByName returns null when a type is absent; throwing sends control to the
                // catch, which undoes any patches.
                var storageType = HarmonyLib.AccessTools.TypeByName("TEFeatureStorage") ?? throw new TypeLoadException("TEFeatureStorage unavailable");
                // Accepts the stream mode type under either a top-level or a nested name.
                var streamType = HarmonyLib.AccessTools.TypeByName("StreamModeRead") ?? HarmonyLib.AccessTools.TypeByName("TileEntity+StreamModeRead") ?? throw new TypeLoadException("StreamModeRead unavailable");
                // Accepts Read with or without a trailing int parameter.
                var readMethod = ContainerAuditBinding.RequiredStorageRead(storageType, "Read", typeof(PooledBinaryReader), streamType);
                var processMethod = ContainerAuditBinding.RequiredMethod(typeof(NetPackageTileEntity), "ProcessPackage", false, typeof(void), typeof(World), typeof(GameManager));
                var lockType = HarmonyLib.AccessTools.TypeByName("LockManager");
                // LockManager present selects the singleLocks lookup; otherwise the lock owner
                // comes from GameManager's lockedTileEntities dictionary, keyed by the storage's
                // Parent.
                if (lockType != null)
                {
                    _singleLocks = HarmonyLib.AccessTools.Field(lockType, "singleLocks") ?? throw new MissingFieldException(lockType.FullName, "singleLocks");
                    _exclusiveLockLookup = ContainerAuditBinding.ExclusiveLockLookup(_singleLocks.FieldType);
                    _lockManagerGetter = ContainerAuditBinding.RequiredMethod(lockType, "get_Instance", true, lockType);
                }
                else
                {
                    var entityType = HarmonyLib.AccessTools.TypeByName("ITileEntity") ?? throw new TypeLoadException("ITileEntity unavailable");
                    _legacyLocks = ContainerAuditBinding.RequiredReadableMember(typeof(GameManager), "lockedTileEntities", typeof(Dictionary<,>).MakeGenericType(entityType, typeof(int)));
                    _storageParent = ContainerAuditBinding.RequiredReadableMember(storageType, "Parent", typeof(TileEntityComposite));
                }
                _storagePosition = ContainerAuditBinding.RequiredMethod(storageType, "ToWorldPos", false, typeof(Vector3i));
                // Throws when neither supported contents layout exists, so no patch is applied to
                // an unknown shape.
                RequireStorageShape(storageType);
                // The prefix runs before other prefixes and the finalizer after other finalizers,
                // so the context spans all handler work.
                harmony.Patch(processMethod,
                    prefix: new HarmonyLib.HarmonyMethod(typeof(ContainerAuditPatch), nameof(PacketPrefix)) { priority = HarmonyLib.Priority.First },
                    finalizer: new HarmonyLib.HarmonyMethod(typeof(ContainerAuditPatch), nameof(PacketFinally)) { priority = HarmonyLib.Priority.Last });
                // The Read prefix runs last and the postfix first, so the two snapshots bracket
                // the original Read as closely as possible.
                harmony.Patch(readMethod,
                    prefix: new HarmonyLib.HarmonyMethod(typeof(ContainerAuditPatch), nameof(ReadPrefix)) { priority = HarmonyLib.Priority.Last },
                    postfix: new HarmonyLib.HarmonyMethod(typeof(ContainerAuditPatch), nameof(ReadPostfix)) { priority = HarmonyLib.Priority.First });
                // Set only after both patches succeed; PacketPrefix checks it before observing
                // anything.
                Ready = true;
                Log.Out("[CylaLix] Container audit ready: accepted exclusive-lock client storage changes");
            }
            catch (Exception error)
            {
                Ready = false;
                // Removes whichever patches were applied before the failure.
                try { harmony.UnpatchAll(harmony.Id); }
                catch (Exception cleanup) { Log.Warning("[CylaLix] Container audit cleanup failed: " + cleanup); }
                Log.Warning("[CylaLix] Container audit unavailable: " + error);
            }
            finally { Initialized.TrySetResult(Ready); }
        }

        // Exact target shape must exist before either v3 or v2 patching proceeds.
        private static void RequireStorageShape(Type storage)
        {
            // First layout: the items array and bTouched flag sit directly on the storage.
            try { ContainerAuditBinding.RequiredReadableMember(storage, "items", typeof(ItemStack[])); ContainerAuditBinding.RequiredReadableMember(storage, "bTouched", typeof(bool)); }
            catch (MissingMemberException)
            {
                // Second layout: an itemGrid member of type ItemStackGrid, which must itself carry
                // items and Touched.
                var grid = ContainerAuditBinding.RequiredReadableMember(storage, "itemGrid", HarmonyLib.AccessTools.TypeByName("ItemStackGrid") ?? throw new TypeLoadException("ItemStackGrid unavailable"));
                var type = grid is FieldInfo field ? field.FieldType : ((PropertyInfo)grid).PropertyType;
                ContainerAuditBinding.RequiredReadableMember(type, "items", typeof(ItemStack[]));
                ContainerAuditBinding.RequiredReadableMember(type, "Touched", typeof(bool));
            }
        }

        /// <summary>
        /// Evidence gathered for one packet; Prior holds the context that was current when this
        /// packet started, so nested handling restores it.
        /// </summary>
        private sealed class PacketContext
        {
            public ClientInfo Sender;
            public PacketContext Prior;
            public List<ContainerDeltaEvent> Changes = new List<ContainerDeltaEvent>();
            public List<ItemProvenanceEvent> Provenance = new List<ItemProvenanceEvent>();
        }

        private static void PacketPrefix(NetPackageTileEntity __instance, World _world, out PacketContext __state)
        {
            // A state is always created, even for rejected packets, so the finalizer can restore
            // Prior; clearing _packet stops an outer packet from receiving this one's reads.
            __state = new PacketContext { Prior = _packet }; _packet = null;
            // Any exception leaves _packet null, so the packet is simply not observed.
            try
            {
                // Skips before install, on a remote world, and for a missing sender or
                // non-positive entity id.
                if (!Ready || _world == null || _world.IsRemote() || __instance.Sender == null || __instance.Sender.entityId <= 0) return;
                // The sender must be the very object the connection manager holds for that entity
                // id (reference comparison).
                if ((object)SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(__instance.Sender.entityId) != (object)__instance.Sender) return;
                var second = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (_rateSecond != second) { _rateSecond = second; _rateCount = 0; }
                // The counter rises even past the limit; for example the 101st packet within one
                // Unix second and every later one in it go unobserved.
                if (++_rateCount > 100) { Warn("packet observation rate exceeded; evidence skipped"); return; }
                __state.Sender = __instance.Sender; _packet = __state;
            }
            catch { }
        }

        // Publish only committed packet work; handler exceptions publish nothing.
        private static Exception PacketFinally(PacketContext __state, Exception __exception, bool __runOriginal)
        {
            // A null state carries no context to restore.
            if (__state == null) return __exception;
            // Restored on every exit, including failed handlers.
            _packet = __state.Prior;
            // __runOriginal is false when a prefix skipped the handler, so nothing is published
            // then either.
            if (__exception == null && __runOriginal)
            {
                foreach (var value in __state.Changes) AgentMod.RaiseContainerDelta(value);
                foreach (var value in __state.Provenance) AgentMod.RaiseItemProvenance(value);
            }
            // Returns the exception unchanged, so handler errors still propagate.
            return __exception;
        }

        /// <summary>
        /// Null outside an accepted packet on this thread.
        /// </summary>
        internal static ClientInfo CurrentSender => _packet?.Sender;

        /// <summary>
        /// Queues at most 8 provenance events per packet; false means no packet context, a null
        /// value or a full queue. Queued events go out only through PacketFinally.
        /// </summary>
        internal static bool RecordAcceptedProvenance(ItemProvenanceEvent value)
        {
            var packet = _packet;
            if (packet == null || value == null || packet.Provenance.Count >= 8) return false;
            packet.Provenance.Add(value);
            return true;
        }

        internal static bool OwnsExclusiveLock(object storage, int entityId)
        {
            // Legacy path: the lock dictionary from GameManager and the storage's Parent are
            // compared in LegacyOwnsExclusiveLock.
            if (_legacyLocks != null && _storageParent != null) return ContainerAuditBinding.LegacyOwnsExclusiveLock(ContainerAuditBinding.ReadMember(_legacyLocks, GameManager.Instance), ContainerAuditBinding.ReadMember(_storageParent, storage), entityId);
            var manager = _lockManagerGetter?.Invoke(null, null);
            var singles = manager == null ? null : _singleLocks?.GetValue(manager);
            if (singles == null || _exclusiveLockLookup == null) return false;
            // The second slot receives the out value of TryGetByKey.
            var arguments = new object[] { entityId, null };
            if (!(_exclusiveLockLookup.Invoke(singles, arguments) is bool found) || !found || !(arguments[1] is IEnumerable entries)) return false;
            foreach (var entry in entries)
                if (V3Compat.GetMember(entry, "Target") == storage && Convert.ToInt32(V3Compat.GetMember(entry, "Channel")) == 0) return true;
            return false;
        }

        // All-or-nothing snapshot; one unnamed stack voids it.
        private static ContainerAuditDiff.Count[] Snapshot(object storage)
        {
            // Null when V3Compat does not report the item list as bounded, when there is none, or
            // when it has more than 4096 slots.
            var items = V3Compat.ContainerItems(storage, out var bounded); if (!bounded || items == null || items.Length > 4096) return null;
            var counts = new List<ContainerAuditDiff.Count>();
            foreach (var stack in items)
            {
                if (stack == null || stack.IsEmpty()) continue;
                // A single non-empty stack without an item name discards the whole snapshot, since
                // a partial list would give a false diff.
                var value = V3Compat.StackItem(stack); var name = value?.ItemClass?.GetItemName(); if (string.IsNullOrEmpty(name)) return null;
                // One entry per non-empty slot in slot order, so two slots holding the same item
                // yield two entries.
                counts.Add(new ContainerAuditDiff.Count { Name = name, Quality = V3Compat.ItemQuality(value), Quantity = V3Compat.StackCount(stack) });
            }
            return counts.ToArray();
        }

        /// <summary>
        /// Carries the packet, position, pre-read snapshot and block name from ReadPrefix to
        /// ReadPostfix.
        /// </summary>
        private sealed class ReadState { public PacketContext Packet; public Vector3i Position; public ContainerAuditDiff.Count[] Before = Array.Empty<ContainerAuditDiff.Count>(); public string Container = ""; }
        private static void ReadPrefix(object __instance, object[] __args, out ReadState __state)
        {
            __state = null;
            try
            {
                // Only Read calls with 2 or 3 arguments whose stream mode prints as FromClient are
                // observed, and at most 4 changes per packet.
                var packet = _packet; if (packet == null || __args.Length != 2 && __args.Length != 3 || __args[1]?.ToString() != "FromClient" || packet.Changes.Count >= 4) return;
                // Storage must be marked touched and the sender must already hold the exclusive
                // lock.
                if (!StorageTouched(__instance) || !OwnsExclusiveLock(__instance, packet.Sender.entityId)) return;
                var before = Snapshot(__instance); if (before == null) return;
                var position = (Vector3i)_storagePosition.Invoke(__instance, null);
                // The container label is the name of the block at the storage's world position.
                var container = GameManager.Instance.World.GetBlock(position).Block.GetBlockName();
                __state = new ReadState { Packet = packet, Before = before, Position = position, Container = container };
            }
            catch (Exception error) { Warn(error.ToString()); }
        }

        /// <summary>
        /// Reports whether the storage's touched flag is set, on either contents layout.
        /// </summary>
        private static bool StorageTouched(object storage)
        {
            if (V3Compat.ContainerBool(storage, "bTouched", out var modern)) return true;
            // When the out value is true, the false result stands and the grid is not consulted.
            if (modern) return false;
            var grid = V3Compat.GetMember(storage, "ItemGrid") ?? V3Compat.GetMember(storage, "itemGrid");
            return grid != null && V3Compat.ContainerBool(grid, "Touched", out var found) && found;
        }

        private static void ReadPostfix(object __instance, ReadState __state, bool __runOriginal)
        {
            try
            {
                // Requires that Read ran, that the same packet context is still current, and that
                // the sender still holds the lock after the read.
                if (!__runOriginal || __state == null || _packet != __state.Packet || !OwnsExclusiveLock(__instance, __state.Packet.Sender.entityId)) return;
                var after = Snapshot(__instance); if (after == null) return;
                // An unchanged container records nothing.
                var items = ContainerAuditDiff.Compare(__state.Before, after); if (items.Length == 0) return;
                // Falls back to the internal id; with neither identifier no event is recorded.
                var platform = __state.Packet.Sender.PlatformId?.ReadablePlatformUserIdentifier ?? __state.Packet.Sender.InternalId?.ReadablePlatformUserIdentifier; if (string.IsNullOrEmpty(platform)) return;
                // GUID format "N" gives 32 hex digits without hyphens.
                __state.Packet.Changes.Add(new ContainerDeltaEvent { EventId = Guid.NewGuid().ToString("N"), PlatformId = platform, TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Container = __state.Container, X = __state.Position.x, Y = __state.Position.y, Z = __state.Position.z, Evidence = "accepted_exclusive_client_update", Items = items });
            }
            catch (Exception error) { Warn(error.Message); }
        }
        /// <summary>
        /// At most one warning per minute; messages inside the window are dropped, not queued.
        /// </summary>
        private static void Warn(string message) { if (DateTime.UtcNow < _warnAfter) return; _warnAfter = DateTime.UtcNow.AddMinutes(1); Log.Warning("[CylaLix] Container audit: " + message); }
    }

    /// <summary>
    /// Reflection lookups that throw when the exact expected shape is absent, so Install fails as a
    /// whole.
    /// </summary>
    public static class ContainerAuditBinding
    {
        public static MethodInfo RequiredStorageRead(Type type, string name, Type reader, Type streamMode)
        {
            // A MissingMethodException from the three-parameter retry propagates to the caller.
            try { return RequiredMethod(type, name, false, typeof(void), reader, streamMode); }
            catch (MissingMethodException) { return RequiredMethod(type, name, false, typeof(void), reader, streamMode, typeof(int)); }
        }
        public static bool LegacyOwnsExclusiveLock(object locks, object parent, int entityId)
        {
            // Rejects a non-positive entity id, a null parent, a non-dictionary, or a dictionary
            // over 10000 entries.
            if (entityId <= 0 || parent == null || !(locks is IDictionary dictionary) || dictionary.Count > 10000) return false;
            // Keys are compared by reference; the first matching key with an int value decides the
            // result.
            foreach (DictionaryEntry entry in dictionary) if (entry.Key == parent && entry.Value is int owner) return owner == entityId;
            return false;
        }
        public static MethodInfo ExclusiveLockLookup(Type type)
        {
            var matches = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "TryGetByKey" && !m.IsGenericMethod && m.ReturnType == typeof(bool))
                .Where(m => {
                    var p = m.GetParameters(); return p.Length == 2 && p[0].ParameterType == typeof(int) && p[1].IsOut && p[1].ParameterType.IsByRef && typeof(IEnumerable).IsAssignableFrom(p[1].ParameterType.GetElementType());
                }).ToArray();
            // Zero or several matching overloads both throw, so a changed collection type stops
            // installation.
            if (matches.Length != 1) throw new MissingMethodException(type.FullName + ".TryGetByKey(int, out enumerable): expected exactly one Boolean overload; found " + matches.Length);
            return matches[0];
        }
        public static MethodInfo RequiredMethod(Type type, string name, bool isStatic, Type result, params Type[] arguments)
        {
            // Walks from the given type up its base types, checking declared members only; the
            // first level with a match wins.
            for (var current = type; current != null; current = current.BaseType)
            {
                var matches = current.GetMethods(BindingFlags.DeclaredOnly | (isStatic ? BindingFlags.Static : BindingFlags.Instance) | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == name && !m.IsGenericMethod && m.ReturnType == result && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(arguments)).ToArray();
                if (matches.Length == 1) return matches[0];
                // Two exact matches at one level throw instead of picking one.
                if (matches.Length > 1) throw new AmbiguousMatchException(type.FullName + "." + name + " exact signature");
            }
            throw new MissingMethodException(type.FullName, name + "(" + string.Join(",", arguments.Select(t => t.Name)) + ")");
        }
        public static MemberInfo RequiredReadableMember(Type type, string name, Type result)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                // Per level, a field is preferred over a property; the type must match exactly.
                var field = current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SingleOrDefault(f => f.Name == name && f.FieldType == result);
                if (field != null) return field;
                // A property needs a getter, private allowed, and no index parameters.
                var property = current.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SingleOrDefault(p => p.Name == name && p.PropertyType == result && p.GetIndexParameters().Length == 0 && p.GetGetMethod(true) != null);
                if (property != null) return property;
            }
            throw new MissingMemberException(type.FullName, name + " readable " + result.Name);
        }
        public static object ReadMember(MemberInfo member, object instance)
        {
            if (member is FieldInfo field) return field.GetValue(instance);
            if (member is PropertyInfo property) return property.GetValue(instance, null);
            // Only fields and properties are supported.
            throw new ArgumentException("Expected cached field or property", nameof(member));
        }
    }
}
