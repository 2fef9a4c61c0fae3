/*
 * Uses Harmony patches to keep block damage, storage locks, explosion damage and falling blocks
 * out of protected claims. Each check is delegated to ClaimEnforcer.BlocksWorldEdit, together with
 * the acting player's admin permission level. Install finds its targets by reflection and
 * withholds the whole capability if any required group is missing. It records which patches it
 * owns so ObservedHookCount can later confirm they are still attached. Most hooks step aside for
 * trusted edits or when world protection is off, and a hook that throws calls Disable, which
 * clears Ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using HarmonyLib;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class ClaimWorldProtection
    {
        /// <summary>
        /// Counts nested RunAdminEdit calls, so an edit stays trusted until the outermost call
        /// returns, and only on the thread that started it.
        /// </summary>
        [ThreadStatic] private static int _trustedEditDepth;
        /// <summary>
        /// Set by ExplosionPrefix and restored by ExplosionFinalizer, then read by
        /// ExplosionProtectionPostfix while AttackBlocks runs on this thread.
        /// </summary>
        [ThreadStatic] private static int _explosionDepth, _explosionActor;
        /// <summary>
        /// Maps each patched damage method to the indexes of its position and actor parameters in
        /// Harmony's __args array.
        /// </summary>
        private static readonly Dictionary<MethodBase, Arguments> DamageArguments = new Dictionary<MethodBase, Arguments>();
        /// <summary>
        /// Caches the parameterless ToWorldPos lookup for each runtime type, including a null
        /// result when the type has no such method.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> PositionReaders = new Dictionary<Type, MethodInfo>();
        private sealed class Arguments { public int Position, Actor; }
        /// <summary>
        /// Completed once, in Install's finally block, with the final Ready value. Continuations
        /// are queued instead of running inline on Install's thread.
        /// </summary>
        private static readonly TaskCompletionSource<bool> Initialized = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Holds (patched method, patch method) pairs declared by this class, captured at the end
        /// of a successful Install.
        /// </summary>
        private static readonly List<Tuple<MethodBase, MethodInfo>> ExpectedHooks = new List<Tuple<MethodBase, MethodInfo>>();
        public static Task Initialization { get { return Initialized.Task; } }
        public static bool Ready { get; private set; }
        public static int DamageHookCount { get; private set; }
        public static int StorageHookCount { get; private set; }
        internal static int ExpectedHookCount { get { return ExpectedHooks.Count; } }
        /// <summary>
        /// Counts the recorded pairs still present in Harmony's patch info. A value below
        /// ExpectedHookCount means some hooks are no longer attached.
        /// </summary>
        internal static int ObservedHookCount
        {
            get
            {
                return ExpectedHooks.Count(pair =>
                {
                    Patches info = Harmony.GetPatchInfo(pair.Item1);
                    return info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Any(p => p.PatchMethod == pair.Item2);
                });
            }
        }

        public static string StatusLine()
        {
            return string.Format(
                "fullProtectionReady={0} damageHooks={1} storageHooks={2} explosionAndPlacement={3}",
                Ready, DamageHookCount, StorageHookCount, Ready);
        }

        // Edits run through RunAdminEdit skip world protection on the calling thread.
        public static bool TrustedEdit { get { return _trustedEditDepth > 0; } }
        /// <summary>
        /// The finally block restores the depth even when the action throws, so the thread never
        /// stays trusted by mistake.
        /// </summary>
        public static void RunAdminEdit(Action action) { _trustedEditDepth++; try { action(); } finally { _trustedEditDepth--; } }
        /// <summary>
        /// Applies damage hooks, then storage hooks (falling back to a legacy lock method), then
        /// the explosion and falling hooks. It then checks that the ChangeBlocks hook exists and
        /// records the owned patches. Any exception leaves Ready false.
        /// </summary>
        public static void Install()
        {
            try
            {
                var harmony = new Harmony("com.dorvodex.cylalix.claim-world-protection");
                Type[] types = typeof(Block).Assembly.GetTypes();
                int damageHooks = 0, storageHooks = 0;
                foreach (var type in types)
                {
                    // Only Block subclasses are scanned for damage hooks. An int-returning,
                    // non-abstract DamageBlock or OnBlockDamaged without a recognizable position
                    // or actor parameter aborts the whole install.
                    if (typeof(Block).IsAssignableFrom(type))
                        foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (method.Name != "DamageBlock" && method.Name != "OnBlockDamaged") continue;
                            if (method.ReturnType != typeof(int) || method.IsAbstract) continue;
                            var args = method.GetParameters();
                            int position = Array.FindIndex(args, p => p.ParameterType == typeof(Vector3i) || p.ParameterType.Name == "BlockValueRef");
                            int actor = ClaimDamageBinding.ActorParameter(method);
                            if (position < 0 || actor < 0)
                                throw new MissingMethodException("Unknown block damage signature: " + method.DeclaringType?.FullName + "." + method);
                            // A BlockValueRef position must expose BlockPosition and
                            // ToBlockPos(WorldBase), because ReadPosition relies on both later.
                            if (args[position].ParameterType != typeof(Vector3i))
                            {
                                Type value = args[position].ParameterType;
                                if (value.GetField("BlockPosition", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null && value.GetProperty("BlockPosition", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null) throw new MissingMemberException("BlockValueRef.BlockPosition field/property");
                                if (value.GetMethod("ToBlockPos", new[] { typeof(WorldBase) }) == null) throw new MissingMethodException("BlockValueRef.ToBlockPos (native prop position)");
                            }
                            // The arguments are registered before patching, so DamagePrefix can
                            // find them as soon as the patch is live.
                            DamageArguments[method] = new Arguments { Position = position, Actor = actor };
                            harmony.Patch(method, prefix: new HarmonyMethod(typeof(ClaimWorldProtection), "DamagePrefix"));
                            damageHooks++;
                        }
                    // Every type is scanned here, not only blocks. Candidates are TileEntity or
                    // TEFeature types with a parameterless ToWorldPos, and lock methods that
                    // return bool and take an int first.
                    foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name != "CanLockOnServer" && method.Name != "OnLockRequestServer") continue;
                        if (method.ReturnType != typeof(bool) || method.IsAbstract) continue;
                        if ((!type.Name.StartsWith("TileEntity", StringComparison.Ordinal) && !type.Name.StartsWith("TEFeature", StringComparison.Ordinal)) || method.GetParameters().Length == 0 || method.GetParameters()[0].ParameterType != typeof(int) || type.GetMethod("ToWorldPos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                            continue;
                        harmony.Patch(method, postfix: new HarmonyMethod(typeof(ClaimWorldProtection), "LockPostfix"));
                        storageHooks++;
                    }
                }
                // When no modern lock method exists, the legacy lock is patched only if
                // lockedTileEntities is a dictionary and ResetWindowsAndLocksByPlayer returns an
                // enumerator, since CloseLegacyProtectedStorage needs both.
                if (storageHooks == 0)
                {
                    MethodInfo legacyLock = LegacyStorageAdmissionBinding.Find(typeof(GameManager), typeof(TileEntity));
                    if (legacyLock != null)
                    {
                        FieldInfo locks = typeof(GameManager).GetField("lockedTileEntities", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        MethodInfo cleanup = typeof(GameManager).GetMethod("ResetWindowsAndLocksByPlayer", new[] { typeof(int) });
                        if (locks == null || !typeof(System.Collections.IDictionary).IsAssignableFrom(locks.FieldType) || cleanup == null || !typeof(System.Collections.IEnumerator).IsAssignableFrom(cleanup.ReturnType))
                            throw new MissingMemberException("Legacy storage lock ownership/cleanup unavailable");
                        harmony.Patch(legacyLock, prefix: new HarmonyMethod(typeof(ClaimWorldProtection), "LegacyLockPrefix"));
                        storageHooks++;
                    }
                }
                Type explosion = types.FirstOrDefault(t => t.Name == "Explosion");
                MethodInfo blastDamage = explosion?.GetMethod("AttackBlocks", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo traderCheck = typeof(World).GetMethod("IsWithinTraderArea", new[] { typeof(Vector3i) });
                MethodInfo losCheck = typeof(World).GetMethod("AddFallingBlocks", new[] { typeof(IList<Vector3i>) });
                // Each of these targets is required. Throwing here sends control to the catch
                // block, which keeps Ready false.
                if (damageHooks == 0 || storageHooks == 0 || blastDamage == null || traderCheck == null || losCheck == null)
                    throw new MissingMethodException(string.Format("Full claim protection hooks incomplete: damage={0} storage={1}",
                        damageHooks, storageHooks));
                harmony.Patch(blastDamage, prefix: new HarmonyMethod(typeof(ClaimWorldProtection), "ExplosionPrefix"), finalizer: new HarmonyMethod(typeof(ClaimWorldProtection), "ExplosionFinalizer"));
                harmony.Patch(traderCheck, postfix: new HarmonyMethod(typeof(ClaimWorldProtection), "ExplosionProtectionPostfix"));
                harmony.Patch(losCheck, prefix: new HarmonyMethod(typeof(ClaimWorldProtection), "FallingPrefix"));
                // ChangeBlocks must already carry a prefix from PoiProtectionPatch, so that patch
                // has to be installed before this method runs.
                var poiDiff = Harmony.GetPatchInfo(typeof(GameManager).GetMethod("ChangeBlocks"));
                if (poiDiff == null || !poiDiff.Prefixes.Any(p => p.PatchMethod.DeclaringType == typeof(PoiProtectionPatch)))
                    throw new MissingMethodException("Full claim protection requires the installed ChangeBlocks correction hook");
                // Scans every method patched in the process, so the list also includes this
                // class's patches applied by any earlier Install.
                ExpectedHooks.Clear();
                foreach (MethodBase patched in Harmony.GetAllPatchedMethods())
                {
                    Patches info = Harmony.GetPatchInfo(patched);
                    if (info == null) continue;
                    foreach (var owned in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Where(p => p.PatchMethod.DeclaringType == typeof(ClaimWorldProtection)))
                        ExpectedHooks.Add(Tuple.Create(patched, owned.PatchMethod));
                }
                // The catch block resets Ready on any failure above, and the finally block reports
                // whichever value remains.
                Ready = true;
                DamageHookCount = damageHooks;
                StorageHookCount = storageHooks;
                Log.Out(string.Format("[CylaLix] Full claim protection ready: damage={0} storage={1} explosion=true placement=true", damageHooks, storageHooks));
            }
            catch (Exception ex) { Ready = false; Log.Error("[CylaLix] Full claim protection unavailable; capability withheld: " + ex); }
            finally { Initialized.TrySetResult(Ready); }
        }
        /// <summary>
        /// Returns null for a missing client or for any failure while reading the admin permission
        /// level.
        /// </summary>
        public static int? Permission(ClientInfo client)
        {
            if (client == null) return null;
            try { return GameManager.Instance.adminTools.Users.GetUserPermissionLevel(client); }
            catch { return null; }
        }

        /// <summary>
        /// Non-positive actor ids are never looked up and give null.
        /// </summary>
        public static int? Permission(int actor)
        {
            return Permission(actor > 0 ? SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(actor) : null);
        }

        /// <summary>
        /// Returning true lets the original method run. Blocking sets the damage result to 0 and
        /// skips the original. An exception disables protection and lets the damage through.
        /// </summary>
        private static bool DamagePrefix(MethodBase __originalMethod, object[] __args, ref int __result)
        {
            if (TrustedEdit || !ClaimEnforcer.HasWorldProtection) return true;
            try
            {
                var args = DamageArguments[__originalMethod];
                // A false result here (a position of shape None) lets the damage proceed.
                if (!ReadPosition(__args[args.Position], out Vector3i p)) return true;
                int actor = (int)__args[args.Actor];
                if (!ClaimEnforcer.BlocksWorldEdit(p.x, p.z, Permission(actor))) return true;
                __result = 0;
                return false;
            }
            catch (Exception ex) { Disable("damage", ex); return true; }
        }

        /// <summary>
        /// Only a lock that was already granted is re-examined, and it can only be turned into a
        /// denial. __0 is the requesting player's entity id.
        /// </summary>
        private static void LockPostfix(object __instance, int __0, ref bool __result)
        {
            if (!__result || TrustedEdit || !ClaimEnforcer.HasWorldProtection) return;
            try
            {
                Vector3i? position = TargetPosition(__instance);
                if (position.HasValue && ClaimEnforcer.BlocksWorldEdit(position.Value.x, position.Value.z, Permission(__0), true)) __result = false;
            }
            catch (Exception ex) { Disable("storage", ex); }
        }

        /// <summary>
        /// Here the lock is decided before the original runs. Unlike the damage hook, any failure,
        /// including a missing position, denies the lock.
        /// </summary>
        private static bool LegacyLockPrefix(int __0, TileEntity __1, ref bool __result)
        {
            if (TrustedEdit || !ClaimEnforcer.HasWorldProtection) return true;
            try
            {
                Vector3i? p = TargetPosition(__1) ?? throw new MissingMemberException("Legacy storage world position unavailable");
                if (!ClaimEnforcer.BlocksWorldEdit(p.Value.x, p.Value.z, Permission(__0), true)) return true;
                __result = false;
                return false;
            }
            catch (Exception ex) { Disable("legacy storage", ex); __result = false; return false; }
        }

        /// <summary>
        /// Saving the previous actor in __state lets a nested explosion restore the outer actor
        /// when it finishes, while the depth counts nesting.
        /// </summary>
        private static void ExplosionPrefix(int __0, out int __state)
        {
            __state = _explosionActor;
            _explosionActor = __0;
            _explosionDepth++;
        }

        /// <summary>
        /// As a finalizer it also runs when AttackBlocks throws, keeping depth and actor balanced.
        /// The depth is clamped so it never goes below zero.
        /// </summary>
        private static void ExplosionFinalizer(int __state)
        {
            _explosionDepth = Math.Max(0, _explosionDepth - 1);
            _explosionActor = __state;
        }

        /// <summary>
        /// This only turns a false into true, so real trader areas stay untouched. The actor saved
        /// by ExplosionPrefix supplies the permission level.
        /// </summary>
        private static void ExplosionProtectionPostfix(Vector3i __0, ref bool __result)
        {
            // While an explosion runs, protected claim positions are reported like trader areas
            // so the blast leaves them untouched.
            if (_explosionDepth > 0 && !__result && !TrustedEdit) __result = ClaimEnforcer.BlocksWorldEdit(__0.x, __0.z, Permission(_explosionActor));
        }

        /// <summary>
        /// Drops blocked positions without changing the caller's list. The copy is created at the
        /// first blocked entry, seeded with the entries before it. For A, B, C with B blocked, the
        /// result becomes [A] at B and then [A, C].
        /// </summary>
        private static void FallingPrefix(ref IList<Vector3i> _list)
        {
            if (TrustedEdit || !ClaimEnforcer.HasWorldProtection || _list == null || _list.Count == 0) return;
            List<Vector3i> allowed = null;
            for (int i = 0; i < _list.Count; i++)
            {
                Vector3i p = _list[i];
                if (ClaimEnforcer.BlocksWorldEdit(p.x, p.z, null))
                {
                    allowed ??= _list.Take(i).ToList();
                    continue;
                }
                allowed?.Add(p);
            }
            if (allowed != null) _list = allowed;
        }

        /// <summary>
        /// A Vector3i is used as is. Other values are classified by their Type member, and anything
        /// unreadable throws, which DamagePrefix turns into Disable.
        /// </summary>
        private static bool ReadPosition(object value, out Vector3i position)
        {
            if (value is Vector3i p) { position = p; return true; }
            // BlockValueRef values are told apart by their Type member; props resolve their
            // position through ToBlockPos instead of BlockPosition.
            string shape = value == null ? "" : (V3Compat.GetMember(value, "Type")?.ToString() ?? "");
            // A value of shape None has no position, so the caller allows the damage.
            if (shape == "None") { position = default(Vector3i); return false; }
            if (shape == "Prop")
            {
                if (value.GetType().GetMethod("ToBlockPos", new[] { typeof(WorldBase) })?.Invoke(value, new object[] { GameManager.Instance.World }) is Vector3i tp)
                { position = tp; return true; }
                throw new InvalidOperationException("Protected prop damage position is unavailable");
            }
            // Any other shape is read through BlockPosition, and a null value reaches the throw
            // below.
            if (value != null && V3Compat.GetMember(value, "BlockPosition") is Vector3i bp)
            { position = bp; return true; }
            throw new InvalidOperationException("Protected block damage position is unavailable");
        }

        /// <summary>
        /// Gives null when the type has no parameterless ToWorldPos or the call does not return a
        /// Vector3i.
        /// </summary>
        private static Vector3i? TargetPosition(object target)
        {
            Type type = target.GetType();
            if (!PositionReaders.TryGetValue(type, out MethodInfo method))
                PositionReaders[type] = method = type.GetMethod("ToWorldPos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return method?.Invoke(target, null) is Vector3i p ? p : default(Vector3i?);
        }

    /// <summary>
    /// When LockManager exists, every connected client's single and shared lock requests are
    /// checked. If any requested target lies where BlocksWorldEdit blocks that client,
    /// ForceUnlockByPlayer is called once with the client's entity id. Otherwise the legacy path is
    /// used.
    /// </summary>
    public static void CloseProtectedStorage()
    {
            if (!HasLootGuards()) return;
            Type lockManager = typeof(Block).Assembly.GetType("LockManager");
            if (lockManager == null)
            {
                CloseLegacyProtectedStorage();
                return;
            }
            object instance = lockManager.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null) ?? throw new MissingMemberException("LockManager.Instance");
            MethodInfo forceUnlock = lockManager.GetMethod("ForceUnlockByPlayer", new[] { typeof(int) }) ?? throw new MissingMemberException("ForceUnlockByPlayer");
            var clients = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
            if (clients == null) return;
            foreach (ClientInfo client in clients)
            {
                bool owns = false;
                foreach (string fieldName in new[] { "singleLocks", "sharedLocks" })
                {
                    object locks = ReadNativeMember(instance, fieldName) ?? throw new MissingMemberException(fieldName);
                    MethodInfo tryGet = ContainerAuditBinding.ExclusiveLockLookup(locks.GetType());
                    // The lookup writes its result into the second slot of this array, which is
                    // read back after Invoke.
                    object[] parameters = new object[] { client.entityId, null };
                    object found = tryGet.Invoke(locks, parameters);
                    if (found is bool && (bool)found && parameters[1] is System.Collections.IEnumerable requests)
                        foreach (object request in requests)
                        {
                            object target = ReadNativeMember(request, "Target");
                            Vector3i? position = target == null ? null : TargetPosition(target);
                            if (position.HasValue && ClaimEnforcer.BlocksWorldEdit(position.Value.x, position.Value.z, Permission(client), true)) { owns = true; break; }
                        }
                    if (owns) break;
                }
                if (owns)
                    forceUnlock.Invoke(instance, new object[] { client.entityId });
            }
    }
        /// <summary>
        /// Reads lockedTileEntities as tile entity keys with int owner ids. The HashSet means each
        /// blocked owner gets one cleanup coroutine, even when that owner holds several locks.
        /// </summary>
        private static void CloseLegacyProtectedStorage()
        {
            GameManager game = GameManager.Instance;
            System.Collections.IDictionary locked = ReadNativeMember(game, "lockedTileEntities") as System.Collections.IDictionary ?? throw new MissingMemberException("Legacy lockedTileEntities");
            MethodInfo cleanup = game.GetType().GetMethod("ResetWindowsAndLocksByPlayer", new[] { typeof(int) }) ?? throw new MissingMethodException("ResetWindowsAndLocksByPlayer");
            var owners = new HashSet<int>();
            foreach (System.Collections.DictionaryEntry entry in locked)
                if (entry.Value is int owner && TargetPosition(entry.Key) is Vector3i p && ClaimEnforcer.BlocksWorldEdit(p.x, p.z, Permission(owner), true))
                    owners.Add(owner);
            foreach (int owner in owners)
                game.StartCoroutine((System.Collections.IEnumerator)cleanup.Invoke(game, new object[] { owner }));
        }

        private static bool HasLootGuards()
        {
            return ClaimEnforcer.HasWorldProtection;
        }

        private static object ReadNativeMember(object instance, string name)
        {
            // The field is tried first, and the property only when the field is missing or holds
            // null.
            object value = AccessTools.Field(instance.GetType(), name)?.GetValue(instance);
            if (value != null) return value;
            PropertyInfo property = AccessTools.Property(instance.GetType(), name);
            return property == null ? null : property.GetValue(instance, null);
        }

        /// <summary>
        /// Logs only while Ready is still true, so the first failure is reported and later ones
        /// stay quiet.
        /// </summary>
        private static void Disable(string hook, Exception ex)
        {
            if (Ready) Log.Error("[CylaLix] Full claim protection " + hook + " failed: " + ex.Message);
            Ready = false;
        }
    }

    internal static class ClaimDamageBinding
    {
        /// <summary>
        /// Uses parameter names from the base definition, so an override with renamed parameters
        /// still matches. For example, a base signature (Vector3i, int _entityIdThatDamaged) gives
        /// 1. A type mismatch, a differing count, or the name appearing twice gives -1.
        /// </summary>
        public static int ActorParameter(MethodInfo method)
        {
            if (method.ReturnType != typeof(int) || (method.Name != "DamageBlock" && method.Name != "OnBlockDamaged")) return -1;
            ParameterInfo[] parameters = method.GetParameters();
            MethodInfo baseMethod = method.GetBaseDefinition();
            ParameterInfo[] baseParameters = baseMethod.GetParameters();
            if (baseParameters.Length != parameters.Length || baseMethod.Name != method.Name) return -1;
            int actor = -1;
            for (int i = 0; i < baseParameters.Length; i++)
            {
                if (baseParameters[i].ParameterType != parameters[i].ParameterType) return -1;
                if (baseParameters[i].ParameterType != typeof(int)) continue;
                if (!string.Equals(baseParameters[i].Name?.TrimStart('_'), "entityIdThatDamaged", StringComparison.OrdinalIgnoreCase)) continue;
                if (actor >= 0) return -1;
                actor = i;
            }
            return actor;
        }
    }
}
