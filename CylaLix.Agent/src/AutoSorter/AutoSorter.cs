/*
 * Keeps the sorter's settings, which come from AutoSorter.json or from a protocol request, and
 * hooks Harmony patches into the storage lifecycle. When a storage unlocks on the server, the
 * postfix queues a sort for that container and player. While the service reports a position as
 * busy, lock requests for it are refused through one of two hooks found by reflection. Settings
 * are swapped as a whole object under a lock and read without locking through Current. A console
 * command reports or reloads the settings, and quitting the game shuts the service down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using CylaLix.Agent;

namespace AutoSorter
{
    /// <summary>
    /// The whole config object is replaced rather than edited, so readers of Current always get one
    /// consistent snapshot, while SyncRoot serializes writers and the file save.
    /// </summary>
    internal static class AutoSorterSettings
    {
        static readonly object SyncRoot = new object();
        static volatile AutoSorterConfig current = new AutoSorterConfig();
        /// <summary>
        /// This stays null until Initialize runs, and until then Apply keeps settings in memory
        /// only.
        /// </summary>
        static string configPath;

        internal static AutoSorterConfig Current { get { return current; } }
        internal static string ConfigPath { get { return configPath; } }

        internal static void Apply(CylaLix.Protocol.SyncVehicleCleanupRequest request)
        {
            // While LegacySorterMigration reports an external runtime, the request's enable flag
            // is overridden to false.
            bool enabled = request.AutoSorterEnabled && !LegacySorterMigration.ExternalRuntimePresent;
            var settings = new AutoSorterConfig
            {
                Enabled = enabled,
                HorizontalRange = request.AutoSorterHorizontalRange,
                VerticalRange = request.AutoSorterVerticalRange,
                PreventCrossClaimTransfers = request.AutoSorterPreventCrossClaimTransfers,
                RequireOwnerOrMutualAlly = request.AutoSorterRequireOwnerOrMutualAlly,
                StrictLockMatching = request.AutoSorterStrictLockMatching,
                ContainersPerFrame = request.AutoSorterContainersPerFrame,
                NotifyPlayer = request.AutoSorterNotifyPlayer,
                DebugLogging = request.AutoSorterDebugLogging
            };
            // Normalize runs before saving and publishing, so the file and memory hold the same
            // normalized values.
            settings.Normalize();

            lock (SyncRoot)
            {
                // Saving comes before publishing, so if the write throws, current keeps the
                // previous settings.
                if (!string.IsNullOrWhiteSpace(configPath)) SaveAtomic(settings);
                current = settings;
            }
            // Turning the sorter off also drops sorts that are already queued, and this call is
            // made outside the lock.
            if (!enabled) AutoSorterService.CancelPending();
        }

        internal static void Initialize(string modPath)
        {
            // Initialize must run before Reload or Apply can persist anything; the file sits in
            // the mod's folder.
            configPath = Path.Combine(modPath, "AutoSorter.json");
            Reload();
        }

        internal static string Reload()
        {
            lock (SyncRoot)
            {
                var settings = new AutoSorterConfig();
                // A missing file, JSON that parses to null, or a parse error all leave the
                // defaults in place; only the parse error is logged.
                if (File.Exists(configPath))
                {
                    try
                    {
                        var loaded = JsonConvert.DeserializeObject<AutoSorterConfig>(File.ReadAllText(configPath));
                        if (loaded != null) settings = loaded;
                    }
                    catch (Exception ex) { Log.Warning("[AutoSorter] Invalid configuration; safe defaults are active. " + ex.Message); }
                }
                settings.Normalize();
                if (LegacySorterMigration.ExternalRuntimePresent) settings.Enabled = false;
                // The file is written back only to create a default one or to record that an
                // external runtime forced Enabled off, so a user's file is otherwise left
                // untouched.
                if (!File.Exists(configPath) || LegacySorterMigration.ExternalRuntimePresent) SaveAtomic(settings);
                current = settings;
                return Describe(settings);
            }
        }

        /// <summary>
        /// This one-line summary is shared by the status command, the reload command and Reload's
        /// return value.
        /// </summary>
        internal static string Describe(AutoSorterConfig settings)
        {
            return string.Format(
                "enabled={0}, range={1}x{2}, cross-claim protection={3}, owner/ally check={4}, strict locks={5}, containers/frame={6}, notifications={7}, debug={8}",
                settings.Enabled, settings.HorizontalRange, settings.VerticalRange,
                settings.PreventCrossClaimTransfers, settings.RequireOwnerOrMutualAlly,
                settings.StrictLockMatching, settings.ContainersPerFrame,
                settings.NotifyPlayer, settings.DebugLogging);
        }

        /// <summary>
        /// Writes to a .tmp sibling first and then swaps it in with File.Replace, which keeps the
        /// prior file as .bak, so a failed write does not leave AutoSorter.json half-written. On
        /// the first save there is nothing to replace, so the temp file is moved instead.
        /// </summary>
        static void SaveAtomic(AutoSorterConfig settings)
        {
            string tmp = configPath + ".tmp";
            string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(tmp, json);
            if (File.Exists(configPath))
            {
                string backup = configPath + ".bak";
                File.Replace(tmp, configPath, backup);
            }
            else File.Move(tmp, configPath);
        }
    }

    [HarmonyPatch]
    internal static class StorageClosedPatch
    {
        static MethodBase target;

        /// <summary>
        /// Harmony calls Prepare before TargetMethod, and returning false skips only this patch
        /// class.
        /// </summary>
        static bool Prepare()
        {
            target = FindTarget();
            if (target != null) return true;
            Log.Warning("[AutoSorter] Storage-close hook is unavailable on this game build; skipping only this optional hook.");
            return false;
        }

        static MethodBase TargetMethod() { return target; }

        static MethodBase FindTarget()
        {
            // The (int, ushort) overload is preferred; otherwise the first method of that name is
            // taken whatever its parameters, and Postfix binds _unlockingPlayerId by parameter
            // name, so a fallback match must use that name.
            MethodInfo exact = AccessTools.Method(typeof(TEFeatureStorage), "OnUnlockedServer",
                new Type[] { typeof(int), typeof(ushort) });
            if (exact != null) return exact;
            foreach (MethodInfo method in typeof(TEFeatureStorage).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name == "OnUnlockedServer") return method;
            }
            return null;
        }

        static void Postfix(TEFeatureStorage __instance, int _unlockingPlayerId)
        {
            // Only the server queues sorts, and exceptions are logged instead of escaping into the
            // game's unlock path.
            try { if (AutoSorterService.IsServer) AutoSorterService.Enqueue(__instance, _unlockingPlayerId); }
            catch (Exception ex) { Log.Error("[AutoSorter] Could not queue a sort: " + ex); }
        }
    }

    internal sealed class ConsoleCmdAutoSorter : ConsoleCmdAbstract
    {
        static readonly string[] Commands = { "autosorter", "asort" };

        public override string[] getCommands() { return Commands; }
        public override string getDescription() { return "Show or reload AutoSorter server settings."; }
        public override string getHelp()
        {
            return "Usage:\n  autosorter status\n  autosorter reload";
        }

        public override void Execute(List<string> parameters, CommandSenderInfo senderInfo)
        {
            // No argument or "status" prints the current settings, "reload" rereads the file, and
            // anything else prints the help text.
            if (parameters.Count == 0 || string.Equals(parameters[0], "status", StringComparison.OrdinalIgnoreCase))
            {
                Output(AutoSorterSettings.Describe(AutoSorterSettings.Current));
            }
            else if (string.Equals(parameters[0], "reload", StringComparison.OrdinalIgnoreCase))
            {
                Output("Reloaded: " + AutoSorterSettings.Reload());
            }
            else Output(GetHelp());
        }

        static void Output(string message)
        {
            SingletonMonoBehaviour<SdtdConsole>.Instance.Output("[AutoSorter] " + message);
        }
    }

    [HarmonyPatch(typeof(GameManager), "OnApplicationQuit")]
    internal static class ShutdownPatch
    {
        /// <summary>
        /// The prefix runs before the body of OnApplicationQuit.
        /// </summary>
        static void Prefix() { AutoSorterService.Shutdown(); }
    }

    internal static class BusySourceLockBinding
    {
        /// <summary>
        /// Scans storageType and every loaded subclass for a hook method, then removes duplicates
        /// by module and metadata token, because GetMethod returns the inherited base method for
        /// subclasses that don't override it. For example, two subclasses without overrides both
        /// resolve to the base method and yield a single entry.
        /// </summary>
        internal static MethodInfo[] FindTargets(Type storageType, IEnumerable<Type> loadedTypes,
            Type lockContextType, Type readerType)
        {
            return loadedTypes
                .Prepend(storageType)
                .Where(t => t != null && storageType.IsAssignableFrom(t))
                .Select(t => FindTarget(t, lockContextType, readerType))
                .Where(m => m != null)
                .GroupBy(m => new { m.Module, m.MetadataToken })
                .Select(g => g.First())
                .ToArray();
        }

        // Prefer the lifecycle request, then the ILockContext overload. Only instance,
        // non-abstract methods returning bool with the exact parameter list qualify.
        internal static MethodInfo FindTarget(Type featureType, Type lockContextType, Type readerType)
        {
            MethodInfo onLockRequest = featureType.GetMethod("OnLockRequestServer",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(int), readerType, typeof(ushort) }, null);
            if (Matches(onLockRequest, readerType)) return onLockRequest;
            // When this build has no ILockContext type, there is no second overload to try.
            if (lockContextType == null) return null;
            MethodInfo canLock = featureType.GetMethod("CanLockOnServer",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(int), lockContextType, typeof(ushort) }, null);
            if (Matches(canLock, lockContextType)) return canLock;
            return null;
        }

        /// <summary>
        /// GetMethod already filtered by parameter types; this check also rejects static, abstract
        /// or non-bool methods.
        /// </summary>
        static bool Matches(MethodInfo method, Type contextType)
        {
            return method != null && !method.IsStatic && !method.IsAbstract
                && method.ReturnType == typeof(bool)
                && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[]
                    { typeof(int), contextType, typeof(ushort) });
        }
    }

    [HarmonyPatch]
    internal static class BusySourceLockPatch
    {
        static MethodInfo[] targets;

        /// <summary>
        /// The warning is given only when the legacy fallback is also missing, since
        /// BusySourceLegacyLockPatch handles busy checks otherwise.
        /// </summary>
        static bool Prepare()
        {
            targets = FindTargets();
            if (targets.Length != 0) return true;
            if (LegacyStorageAdmissionBinding.Find(typeof(GameManager), typeof(TileEntity)) == null)
                Log.Warning("[AutoSorter] Busy-source lock hook is unavailable on this game build; skipping only this optional hook.");
            return false;
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            return targets;
        }

        static MethodInfo[] FindTargets()
        {
            Type lockContextType = AccessTools.TypeByName("ILockContext");
            return BusySourceLockBinding.FindTargets(typeof(TEFeatureStorage), LoadedTypes(),
                lockContextType, typeof(PooledBinaryReader));
        }

        /// <summary>
        /// An assembly that only partly loads still contributes the types that did load, taken from
        /// ex.Types with nulls skipped; any other failure skips that assembly.
        /// </summary>
        static IEnumerable<Type> LoadedTypes()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                catch { continue; }
                foreach (Type type in types) if (type != null) yield return type;
            }
        }

        /// <summary>
        /// Returning false skips the original method and reports the lock as refused while the
        /// storage's position is busy; non-storage features and idle positions run the original
        /// normally.
        /// </summary>
        static bool Prefix(TEFeatureAbs __instance, ref bool __result)
        {
            TEFeatureStorage storage = __instance as TEFeatureStorage;
            if (storage == null || !AutoSorterService.IsBusy(storage.ToWorldPos())) return true;
            __result = false;
            return false;
        }
    }

    // Fallback on builds without OnLockRequestServer.
    [HarmonyPatch]
    internal static class BusySourceLegacyLockPatch
    {
        static MethodInfo target;

        static bool Prepare()
        {
            target = LegacyStorageAdmissionBinding.Find(typeof(GameManager), typeof(TileEntity));
            return target != null;
        }

        static MethodBase TargetMethod() { return target; }

        /// <summary>
        /// __1 is the original method's second argument, bound by position; a null tile, or one
        /// whose position is not busy, falls through to the original.
        /// </summary>
        static bool Prefix(TileEntity __1, ref bool __result)
        {
            if (__1 == null || !AutoSorterService.IsBusy(__1.ToWorldPos())) return true;
            __result = false;
            return false;
        }
    }
}
