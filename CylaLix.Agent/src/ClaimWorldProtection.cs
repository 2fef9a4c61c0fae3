/*
 * Enforces claim protection by patching the game's own edit paths with Harmony. Install scans the
 * game assembly for block damage methods and records where each keeps its position and damaging
 * entity. It also patches storage lock methods, or a legacy lock admission method, plus the
 * explosion, trader-area and falling-block paths, and requires a PoiProtectionPatch prefix on
 * ChangeBlocks. Any missing piece throws, so Ready stays false and Initialization still completes.
 * At runtime each hook asks ClaimEnforcer.BlocksWorldEdit with the target's x and z and the
 * actor's permission level, and RunAdminEdit bypasses every hook on its own thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;

namespace CylaLix.Agent
{
    /// <summary>Enforces positional protection for claimed PoIs through native edit choke points.</summary>
    public static class ClaimWorldProtection
    {
        /// <summary>
        /// Maps each patched damage method to its argument indices; filled during Install before
        /// the patch, then only read by DamagePrefix.
        /// </summary>
        private static readonly Dictionary<MethodBase, Arguments> DamageArguments = new Dictionary<MethodBase, Arguments>();
        /// <summary>
        /// Caches each target type's parameterless ToWorldPos, including a null entry when the type
        /// has none, so a type is reflected at most once.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> PositionReaders = new Dictionary<Type, MethodInfo>();
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside Install's
        /// finally block.
        /// </summary>
        private static readonly TaskCompletionSource<bool> Initialized =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Pairs of original method and patch method from this class, captured at the end of a
        /// successful Install.
        /// </summary>
        private static readonly List<Tuple<MethodBase, MethodInfo>> ExpectedHooks =
            new List<Tuple<MethodBase, MethodInfo>>();
        /// <summary>
        /// Indices into Harmony's __args array for the position and damaging-entity parameters.
        /// </summary>
        private sealed class Arguments { public int Position; public int Actor; }

        /// <summary>Completes after Install has decided whether full protection is available.</summary>
        public static Task Initialization { get { return Initialized.Task; } }
        /// <summary>Indicates both damage and storage hooks are active.</summary>
        public static bool Ready { get; private set; }
        /// <summary>
        /// Set only when Install succeeds; otherwise stays zero.
        /// </summary>
        public static int DamageHookCount { get; private set; }
        public static int StorageHookCount { get; private set; }
        internal static int ExpectedHookCount { get { return ExpectedHooks.Count; } }
        /// <summary>
        /// Counts the expected pairs whose patch method Harmony still reports on the original; a
        /// value below ExpectedHookCount means some hook was removed after Install.
        /// </summary>
        internal static int ObservedHookCount
        {
            get
            {
                return ExpectedHooks.Count(pair =>
                {
                    var patchInfo = Harmony.GetPatchInfo(pair.Item1);
                    return patchInfo != null
                        && patchInfo.Prefixes.Concat(patchInfo.Postfixes).Concat(patchInfo.Finalizers)
                            .Any(patch => patch.PatchMethod == pair.Item2);
                });
            }
        }
        public static string StatusLine()
        {
            // explosionAndPlacement repeats Ready, because those hooks are only counted ready when
            // every check passed.
            return "fullProtectionReady=" + Ready + " damageHooks=" + DamageHookCount
                + " storageHooks=" + StorageHookCount + " explosionAndPlacement=" + Ready;
        }
        /// <summary>
        /// True while a RunAdminEdit call is on the current thread's stack.
        /// </summary>
        public static bool TrustedEdit { get { return _trustedEditDepth > 0; } }
        /// <summary>
        /// ThreadStatic so nested RunAdminEdit calls stack and other threads keep full checks.
        /// </summary>
        [ThreadStatic] private static int _trustedEditDepth;
        /// <summary>
        /// Per-thread explosion nesting depth and actor, set by ExplosionPrefix and read by
        /// ExplosionProtectionPostfix.
        /// </summary>
        [ThreadStatic] private static int _explosionDepth;
        [ThreadStatic] private static int _explosionActor;
        /// <summary>Explicitly authorised bot edits bypass PoI gates only here.</summary>
        public static void RunAdminEdit(Action action)
        {
            _trustedEditDepth++;
            // The finally keeps the depth balanced when the action throws; otherwise the thread
            // would bypass every check from then on.
            try { action(); } finally { _trustedEditDepth--; }
        }
        public static void Install()
        {
            // Each failed check throws into the catch below; patches applied before the throw stay
            // in place while Ready remains false.
            try
            {
                var harmony = new Harmony("com.dorvodex.cylalix.claim-world-protection");
                var patchedMethods = 0;
                var storageMethods = 0;
                // Every type in the game assembly is visited; the damage loop runs only for Block
                // subclasses, the storage loop for every type.
                foreach (var type in typeof(Block).Assembly.GetTypes())
                {
                    if (typeof(Block).IsAssignableFrom(type))
                    {
                        foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            // Abstract methods have no body to patch.
                            if ((method.Name != "DamageBlock" && method.Name != "OnBlockDamaged") ||
                                method.ReturnType != typeof(int) || method.IsAbstract) { continue; }
                            var ps = method.GetParameters();
                            // The position argument is the first Vector3i, or a parameter whose
                            // type is named BlockValueRef.
                            var position = Array.FindIndex(ps, p => p.ParameterType == typeof(Vector3i)
                                || p.ParameterType.Name == "BlockValueRef");
                            // ClaimDamageBinding returns -1 unless the parameters match the base
                            // definition and exactly one int parameter is named
                            // entityIdThatDamaged.
                            var actor = ClaimDamageBinding.ActorParameter(method);
                            // An unrecognised damage override stops the whole install instead of
                            // leaving that path unhooked.
                            if (position < 0 || actor < 0)
                            { throw new MissingMethodException("Unknown block damage signature: " +
                                type.FullName + "." + method); }
                            // Verify both link-time ends so a game rename fails closed instead of
                            // enabling a false claim-protection guarantee.
                            if (ps[position].ParameterType != typeof(Vector3i))
                            {
                                // These checks ensure that ReadPosition can later read
                                // BlockPosition or call ToBlockPos on this type.
                                var r = ps[position].ParameterType;
                                if (r.GetField("BlockPosition", BindingFlags.Public |
                                    BindingFlags.NonPublic | BindingFlags.Instance) == null &&
                                    r.GetProperty("BlockPosition", BindingFlags.Public |
                                    BindingFlags.NonPublic | BindingFlags.Instance) == null)
                                { throw new MissingMemberException("BlockValueRef.BlockPosition field/property"); }
                                if (r.GetMethod("ToBlockPos", new[] { typeof(WorldBase) }) == null)
                                { throw new MissingMethodException("BlockValueRef.ToBlockPos (native prop position)"); }
                            }
                            // Stored before patching so DamagePrefix finds the entry on its first
                            // call.
                            DamageArguments[method] = new Arguments { Position = position, Actor = actor };
                            // The prefix is named by string; renaming DamagePrefix breaks this
                            // lookup at runtime.
                            harmony.Patch(method, prefix: new HarmonyMethod(
                                typeof(ClaimWorldProtection), "DamagePrefix"));
                            patchedMethods++;
                        }
                    }
                    foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Only bool-returning lock methods on TileEntity or TEFeature types
                        // qualify.
                        if ((method.Name != "CanLockOnServer" && method.Name != "OnLockRequestServer")
                            || method.ReturnType != typeof(bool) || method.IsAbstract ||
                            (!type.Name.StartsWith("TileEntity", StringComparison.Ordinal) &&
                            !type.Name.StartsWith("TEFeature", StringComparison.Ordinal)))
                        { continue; }
                        var parameters = method.GetParameters();
                        // The first parameter must be the int player entity id, which LockPostfix
                        // reads as __0, and the type needs the parameterless ToWorldPos that
                        // TargetPosition calls.
                        if (parameters.Length == 0 || parameters[0].ParameterType != typeof(int)
                            || type.GetMethod("ToWorldPos", BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) { continue; }
                        // A postfix lets the game decide first, so only a lock it granted can be
                        // revoked.
                        harmony.Patch(method, postfix: new HarmonyMethod(
                            typeof(ClaimWorldProtection), "LockPostfix"));
                        storageMethods++;
                    }
                }
                // The legacy admission method is hooked only when no modern lock method was found.
                if (storageMethods == 0)
                {
                    var legacy = LegacyStorageAdmissionBinding.Find(typeof(GameManager), typeof(TileEntity));
                    if (legacy != null)
                    {
                        var locks = typeof(GameManager).GetField("lockedTileEntities",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        var cleanup = typeof(GameManager).GetMethod("ResetWindowsAndLocksByPlayer",
                            new[] { typeof(int) });
                        // Checks the members CloseLegacyProtectedStorage will need, so that
                        // cleanup cannot fail only later.
                        if (locks == null || !typeof(IDictionary).IsAssignableFrom(locks.FieldType) ||
                            cleanup == null || !typeof(IEnumerator).IsAssignableFrom(cleanup.ReturnType))
                        { throw new MissingMemberException("Legacy storage lock ownership/cleanup unavailable"); }
                        harmony.Patch(legacy, prefix: new HarmonyMethod(typeof(ClaimWorldProtection),
                            "LegacyLockPrefix"));
                        storageMethods++;
                    }
                }
                // World.IsWithinTraderArea is consulted for every block an explosion removes, so
                // tagging the explosion context and overriding that check stops protected removals.
                var explosionType = typeof(Block).Assembly.GetTypes().FirstOrDefault(
                    t => t.Name == "Explosion");
                // The Explosion type is found by simple name, taking the first match.
                var explosionAttack = explosionType == null ? null
                    : explosionType.GetMethod("AttackBlocks", BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                var areaMethod = typeof(World).GetMethod("IsWithinTraderArea", new[] { typeof(Vector3i) });
                var fallingMethod = typeof(World).GetMethod("AddFallingBlocks", new[] { typeof(IList<Vector3i>) });
                // Example: one damage hook but no storage hook reports "damage=1 storage=0" and
                // leaves Ready false.
                if (patchedMethods == 0 || storageMethods == 0 || explosionAttack == null || areaMethod == null
                    || fallingMethod == null)
                {
                    throw new MissingMethodException(
                        "Full claim protection hooks incomplete: damage=" + patchedMethods
                        + " storage=" + storageMethods);
                }
                // The finalizer runs even when AttackBlocks throws, so the explosion depth and
                // actor are always restored.
                harmony.Patch(explosionAttack,
                    prefix: new HarmonyMethod(typeof(ClaimWorldProtection), "ExplosionPrefix"),
                    finalizer: new HarmonyMethod(typeof(ClaimWorldProtection), "ExplosionFinalizer"));
                harmony.Patch(areaMethod, postfix: new HarmonyMethod(
                    typeof(ClaimWorldProtection), "ExplosionProtectionPostfix"));
                // Stripping protected positions from the falling-block batch is source-agnostic:
                // nothing inside a claim falls, regardless of what removed the base.
                harmony.Patch(fallingMethod, prefix: new HarmonyMethod(
                    typeof(ClaimWorldProtection), "FallingPrefix"));
                // This class does not install the ChangeBlocks prefix; the PoiProtectionPatch must
                // be applied before Install runs.
                var changeBlocks = typeof(GameManager).GetMethod("ChangeBlocks");
                var installedCorrection = Harmony.GetPatchInfo(changeBlocks);
                if (installedCorrection == null || !installedCorrection.Prefixes.Any(
                    p => p.PatchMethod.DeclaringType == typeof(PoiProtectionPatch)))
                {
                    throw new MissingMethodException(
                        "Full claim protection requires the installed ChangeBlocks correction hook");
                }
                // Collected from every patched method, so the list reflects what Harmony actually
                // applied from this class.
                ExpectedHooks.Clear();
                foreach (var method in Harmony.GetAllPatchedMethods())
                {
                    var patchInfo = Harmony.GetPatchInfo(method);
                    if (patchInfo == null) { continue; }
                    foreach (var patch in patchInfo.Prefixes.Concat(patchInfo.Postfixes)
                        .Concat(patchInfo.Finalizers).Where(p => p.PatchMethod.DeclaringType == typeof(ClaimWorldProtection)))
                    { ExpectedHooks.Add(Tuple.Create(method, patch.PatchMethod)); }
                }
                // Ready is set only here, after every check has passed.
                Ready = true; DamageHookCount = patchedMethods; StorageHookCount = storageMethods;
                Log.Out("[CylaLix] Full claim protection ready: damage=" + DamageHookCount + " storage=" + StorageHookCount
                    + " explosion=true placement=true");
            } catch (Exception ex)
            { Ready = false; Log.Error("[CylaLix] Full claim protection unavailable; capability withheld: " + ex); }
            finally { Initialized.TrySetResult(Ready); }
        }
        /// <summary>
        /// Null for a null client or when the admin lookup throws; BlocksWorldEdit receives that
        /// null as-is.
        /// </summary>
        public static int? Permission(ClientInfo client)
        { try { return client == null ? (int?)null : GameManager.Instance.adminTools.Users.GetUserPermissionLevel(client); } catch { return null; } }
        /// <summary>
        /// Actor ids of zero or below map to no client, so the permission is null.
        /// </summary>
        public static int? Permission(int actor)
        { return Permission(actor > 0 ? ConnectionManager.Instance?.Clients?.ForEntityId(actor) : null); }
        /// <summary>Native block damage inside a protected claim is cancelled before the body runs.</summary>
        private static bool DamagePrefix(MethodBase __originalMethod, object[] __args, ref int __result)
        {
            // Returning true runs the original method; returning false skips it, and the caller
            // gets __result.
            if (TrustedEdit || !ClaimEnforcer.HasWorldProtection) { return true; }
            try
            {
                var arguments = DamageArguments[__originalMethod];
                Vector3i position;
                // ReadPosition returns false only for a reference whose Type is None, and that
                // damage proceeds.
                if (!ReadPosition(__args[arguments.Position], out position)) { return true; }
                var actor = (int)__args[arguments.Actor];
                // The last argument is false for damage and explosion checks and true for storage
                // locks.
                if (!ClaimEnforcer.BlocksWorldEdit(position.x, position.z, Permission(actor), false)) { return true; }
                // A result of zero is returned in place of the skipped damage method.
                __result = 0; return false;
            }
            catch (Exception ex) { Disable("damage", ex); return true; }
        }
        /// <summary>Direct player lock cannot cross a claim boundary.</summary>
        private static void LockPostfix(object __instance, int __0, ref bool __result)
        {
            // An already refused lock needs no check.
            if (!__result || TrustedEdit || !ClaimEnforcer.HasWorldProtection) { return; }
            try
            {
                var target = TargetPosition(__instance);
                if (target.HasValue && ClaimEnforcer.BlocksWorldEdit(
                    target.Value.x, target.Value.z, Permission(__0), true)) { __result = false; }
            }
            catch (Exception ex) { Disable("storage", ex); }
        }
        /// <summary>The game's old player-entity key has the same owner to admit or deny.</summary>
        private static bool LegacyLockPrefix(int __0, TileEntity __1, ref bool __result)
        {
            if (TrustedEdit || !ClaimEnforcer.HasWorldProtection) { return true; }
            try
            {
                // A missing position throws into the catch, which refuses the lock, unlike the
                // damage hook, which lets the original run.
                var target = TargetPosition(__1) ?? throw new MissingMemberException("Legacy storage world position unavailable");
                if (!ClaimEnforcer.BlocksWorldEdit(target.x, target.z, Permission(__0), true)) { return true; }
                __result = false; return false;
            }
            catch (Exception ex) { Disable("legacy storage", ex); __result = false; return false; }
        }
        /// <summary>Tags the explosion context with its actor, restoring the outer context afterwards.</summary>
        private static void ExplosionPrefix(int __0, out int __state)
        { __state = _explosionActor; _explosionActor = __0; _explosionDepth++; }
        private static void ExplosionFinalizer(int __state)
        { _explosionDepth = Math.Max(0, _explosionDepth - 1); _explosionActor = __state; }
        /// <summary>During a tagged explosion, protected positions read as within a protected area.</summary>
        private static void ExplosionProtectionPostfix(Vector3i __0, ref bool __result)
        {
            // Only turns a false result into true, so a real trader-area answer is never cleared.
            if (_explosionDepth > 0 && !__result && !TrustedEdit)
            { __result = ClaimEnforcer.BlocksWorldEdit(__0.x, __0.z, Permission(_explosionActor), false); }
        }
        /// <summary>
        /// Harmony binds _list by parameter name, so it must match the original parameter.
        /// Positions are checked with no actor, whatever removed the base.
        /// </summary>
        private static void FallingPrefix(ref IList<Vector3i> _list)
        {
            if (TrustedEdit || !ClaimEnforcer.HasWorldProtection || _list == null || _list.Count == 0) { return; }
            List<Vector3i> strip = null;
            // Copy on first strip: for [A, B, C] with only B protected, the strip list starts as
            // [A] at index 1 and becomes [A, C]; with none protected, the original list is passed
            // on untouched.
            for (var i = 0; i < _list.Count; i++)
            {
                var pos = _list[i];
                if (ClaimEnforcer.BlocksWorldEdit(pos.x, pos.z, null, false))
                {
                    if (strip == null) { strip = new List<Vector3i>(); for (var j = 0; j < i; j++) { strip.Add(_list[j]); } }
                }
                else { strip?.Add(pos); }
            }
            // Assigning the ref argument hands the filtered list to AddFallingBlocks.
            if (strip != null) { _list = strip; }
        }
        /// <summary>Vanilla uses BlockPosition; prop damage uses the Prop type's position.</summary>
        private static bool ReadPosition(object value, out Vector3i position)
        {
            if (value is Vector3i pos) { position = pos; return true; }
            // A null value gives an empty Type and falls through to the final throw.
            var type = value == null ? "" : V3Compat.GetMember(value, "Type")?.ToString();
            if (type == "None") { position = default(Vector3i); return false; }
            // Prop references get their position from ToBlockPos with the current world instead of
            // BlockPosition.
            if (type == "Prop")
            {
                var viaMethod = value.GetType().GetMethod("ToBlockPos", new[] { typeof(WorldBase) })?.Invoke(
                    value, new object[] { GameManager.Instance.World });
                if (viaMethod is Vector3i protectedPos) { position = protectedPos; return true; }
                throw new InvalidOperationException("Protected prop damage position is unavailable");
            }
            if (value != null && V3Compat.GetMember(value, "BlockPosition") is Vector3i direct)
            { position = direct; return true; }
            // This throw reaches DamagePrefix's catch, which calls Disable and lets the damage
            // run.
            throw new InvalidOperationException("Protected block damage position is unavailable");
        }
        /// <summary>Reads a target's world position through its cached ToWorldPos method.</summary>
        private static Vector3i? TargetPosition(object target)
        {
            var type = target.GetType();
            MethodInfo read;
            if (!PositionReaders.TryGetValue(type, out read))
            {
                PositionReaders[type] = read = type.GetMethod("ToWorldPos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            // Null when the type has no ToWorldPos or the call does not return a Vector3i.
            return read != null && read.Invoke(target, null) is Vector3i position ? position : (Vector3i?)null;
        }
        /// <summary>Idempotently remove already-open protected locks.</summary>
        public static void CloseProtectedStorage()
        {
            // Does nothing while ClaimEnforcer.HasWorldProtection is false.
            if (!HasLootGuards()) { return; }
            var lockType = typeof(Block).Assembly.GetType("LockManager");
            // The absence of a LockManager type selects the legacy lock table.
            if (lockType == null) { CloseLegacyProtectedStorage(); return; }
            var manager = lockType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null)
                ?? throw new MissingMemberException("LockManager.Instance");
            var unlock = lockType.GetMethod("ForceUnlockByPlayer", new[] { typeof(int) })
                ?? throw new MissingMemberException("ForceUnlockByPlayer");
            var clients = ConnectionManager.Instance?.Clients?.List;
            if (clients == null) { return; }
            // For each connected client, searches singleLocks and then sharedLocks for any held
            // lock whose target lies on protected ground.
            foreach (ClientInfo client in clients)
            {
                var protectedLock = false;
                foreach (var name in new[] { "singleLocks", "sharedLocks" })
                {
                    var locks = ReadNativeMember(manager, name) ?? throw new MissingMemberException(name);
                    var lookup = ContainerAuditBinding.ExclusiveLockLookup(locks.GetType());
                    // The lookup gets the client's entity id and an out slot; on success args[1]
                    // holds the client's lock entries.
                    var args = new object[] { client.entityId, null };
                    if (lookup.Invoke(locks, args) is bool found && found && args[1] is IEnumerable owned)
                    {
                        foreach (var lockedOwnership in owned)
                        {
                            var target = ReadNativeMember(lockedOwnership, "Target");
                            var position = target == null ? null : TargetPosition(target);
                            if (position.HasValue && ClaimEnforcer.BlocksWorldEdit(position.Value.x, position.Value.z, Permission(client), true))
                            { protectedLock = true; break; }
                        }
                        if (protectedLock) { break; }
                    }
                }
                // Unlocks by player entity id, so a repeated call finds nothing protected left to
                // release.
                if (protectedLock) { unlock.Invoke(manager, new object[] { client.entityId }); }
            }
        }

        /// <summary>Game-version fallback: lockedTileEntities is the same player->position owner set.</summary>
        private static void CloseLegacyProtectedStorage()
        {
            var manager = GameManager.Instance;
            var locks = ReadNativeMember(manager, "lockedTileEntities") as IDictionary
                ?? throw new MissingMemberException("Legacy lockedTileEntities");
            var cleanup = manager.GetType().GetMethod("ResetWindowsAndLocksByPlayer", new[] { typeof(int) })
                ?? throw new MissingMethodException("ResetWindowsAndLocksByPlayer");
            // A set, so cleanup starts once per owner even when that owner holds several protected
            // locks.
            var owners = new HashSet<int>();
            foreach (DictionaryEntry pair in locks)
            {
                // Keys are targets read through ToWorldPos, and values are int owner entity ids.
                if (pair.Value is int owner && TargetPosition(pair.Key) is Vector3i position
                    && ClaimEnforcer.BlocksWorldEdit(position.x, position.z, Permission(owner), true))
                { owners.Add(owner); }
            }
            // Cleanup coroutines start only after the lock table has been fully enumerated.
            foreach (var owner in owners) { manager.StartCoroutine((IEnumerator)cleanup.Invoke(manager, new object[] { owner })); }
        }
        private static bool HasLootGuards() { return ClaimEnforcer.HasWorldProtection; }
        private static object ReadNativeMember(object instance, string name)
        {
            // Tries a field first, then a property of the same name; returns null when the field
            // value is null and no property exists.
            var value = HarmonyLib.AccessTools.Field(instance.GetType(), name)?.GetValue(instance);
            if (value == null) { var property = HarmonyLib.AccessTools.Property(instance.GetType(), name); if (property == null) { return null; } value = property.GetValue(instance, null); }
            return value;
        }
        private static void Disable(string hook, Exception ex)
        { if (Ready) { Log.Error("[CylaLix] Full claim protection " + hook + " failed: " + ex.Message); } Ready = false; }
    }
}
