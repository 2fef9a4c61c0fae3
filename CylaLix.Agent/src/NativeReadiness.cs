using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CylaLix.Protocol;
using HarmonyLib;
using Newtonsoft.Json.Linq;

namespace CylaLix.Agent
{
    /// <summary>
    /// <c>native_readiness</c>: one snapshot of whether the agent's game-side parts are in place —
    /// the world, the block-placement patch and its failure circuit, the claim protection hooks,
    /// the Prisma compat mode and who owns each of the agent's console commands.
    /// </summary>
    internal static class NativeReadiness
    {
        private const string PlaceholderPrefix = "rb-disabled-";

        internal static void Register(CommandRouter router)
        {
            router.Register(Rpc.NativeReadiness, _ => Task.FromResult(JToken.FromObject(Read())));
        }

        internal static NativeReadinessResponse Read()
        {
            var response = new NativeReadinessResponse
            {
                Ok = true,
                LoadedModuleId = typeof(NativeReadiness).Assembly.ManifestModule.ModuleVersionId.ToString("N"),
                ObservedAtUtc = DateTime.UtcNow,
                WorldReady = WorldStatsHelper.WorldReady,
                PlacementCircuitDisabled = PoiProtectionPatch.CircuitDisabled,
                PlacementFailureStreak = PoiProtectionPatch.FailureStreak,
                FullProtectionReady = ClaimWorldProtection.Ready,
                ExpectedProtectionHooks = ClaimWorldProtection.ExpectedHookCount,
                ObservedProtectionHooks = ClaimWorldProtection.ObservedHookCount,
                PrismaDeferred = PrismaCompat.Enabled,
                PrismaConfigured = PrismaCompat.ConfiguredEnabled,
            };
            try
            {
                // The placement patch sits on GameManager.ChangeBlocks; Harmony's own patch table
                // says whether its prefix and postfix are still attached.
                foreach (var method in Harmony.GetAllPatchedMethods())
                {
                    if (method.DeclaringType != typeof(GameManager) || method.Name != nameof(GameManager.ChangeBlocks)) continue;
                    var info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;
                    response.PlacementPrefixInstalled |= info.Prefixes.Any(p => p.PatchMethod?.DeclaringType == typeof(PoiProtectionPatch));
                    response.PlacementPostfixInstalled |= info.Postfixes.Any(p => p.PatchMethod?.DeclaringType == typeof(PoiProtectionPatch));
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] native_readiness patch table: " + ex.Message); }
            try
            {
                NativeCommandOwner[] owners = null;
                MainThread.Run(() => owners = CommandOwners());
                response.CommandRegistryAvailable = owners != null;
                response.CommandOwners = owners ?? Array.Empty<NativeCommandOwner>();
            }
            catch (Exception ex) { Log.Warning("[CylaLix] native_readiness commands: " + ex.Message); }
            return response;
        }

        /// <summary>
        /// Walks the console's command table. Every name of an agent command is owned by the agent;
        /// a Prisma placeholder (<c>rb-disabled-&lt;name&gt;</c>) stands for a name the agent
        /// left to another mod, and that name is reported with the assembly that answers it, or
        /// "missing" when nothing does. Null when the console or its table cannot be read.
        /// </summary>
        private static NativeCommandOwner[] CommandOwners()
        {
            SdtdConsole console = SingletonMonoBehaviour<SdtdConsole>.Instance;
            if (console == null) return null;
            System.Collections.IEnumerable commands = null;
            FieldInfo field = console.GetType().GetField("m_Commands", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null) commands = field.GetValue(console) as System.Collections.IEnumerable;
            if (commands == null)
            {
                MethodInfo getCommands = console.GetType().GetMethod("GetCommands",
                    BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (getCommands != null) commands = getCommands.Invoke(console, null) as System.Collections.IEnumerable;
            }
            if (commands == null) return null;

            Assembly own = typeof(NativeReadiness).Assembly;
            var nameOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ownNames = new List<string>();
            var deferred = new List<string>();
            foreach (object command in commands)
            {
                if (command == null) continue;
                Type type = command.GetType();
                var names = (type.GetMethod("GetCommands", Type.EmptyTypes)?.Invoke(command, null) as System.Collections.IEnumerable)
                    ?.Cast<object>().Select(o => o?.ToString() ?? "").Where(s => s.Length > 0).ToArray() ?? Array.Empty<string>();
                string owner = type.Assembly == own ? "cylalix" : type.Assembly.GetName().Name;
                foreach (string name in names)
                {
                    if (!nameOwners.ContainsKey(name)) nameOwners[name] = owner;
                    if (type.Assembly != own) continue;
                    if (name.StartsWith(PlaceholderPrefix, StringComparison.OrdinalIgnoreCase)) deferred.Add(name.Substring(PlaceholderPrefix.Length));
                    else ownNames.Add(name);
                }
            }
            var result = new List<NativeCommandOwner>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in ownNames)
                if (seen.Add(name)) result.Add(new NativeCommandOwner { Command = name, Owner = "cylalix" });
            foreach (string name in deferred)
                if (seen.Add(name))
                    result.Add(new NativeCommandOwner { Command = name, Owner = nameOwners.TryGetValue(name, out var o) ? o : "missing" });
            return result.OrderBy(r => r.Command, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}
