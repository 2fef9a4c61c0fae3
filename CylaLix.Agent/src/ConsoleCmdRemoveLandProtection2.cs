/*
 * rlp2 gathers land-claim positions either from one exact coordinate or from every claim of one
 * owner id. It sends each position to LandClaimRemoval and counts the removals reported as
 * verified. PrismaCompat decides which console tokens each command registers. Its flag comes from
 * prismaCompat.json or from a loaded PrismaCore assembly. It also holds the chat command prefix,
 * saves the flag and prefix back to disk, and exposes the set of chat tokens the agent answers
 * itself.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

/// <summary>
/// rlp2 &lt;platformId e.g. Steam_7656.../EOS_...&gt;    (remove ALL that owner's claims)
/// rlp2 &lt;x&gt; &lt;y&gt; &lt;z&gt;                                  (remove the claim at that exact block)
/// CylaLix: an alternative to native /rlp with no proximity needed.
/// Each block is removed through <c>LandClaimRemoval.Remove</c> and the verified
/// removals are counted.
/// </summary>
public class ConsoleCmdRemoveLandProtection2 : ConsoleCmdAbstract
{
    /// <summary>
    /// When Prisma compatibility is off, this command also claims the plain rlp and
    /// removelandprotection tokens besides its own names. When it is on, all four are replaced by a
    /// single placeholder.
    /// </summary>
    public override string[] getCommands() => PrismaCompat.Cmds("rlp2", null, new[] { "rlp2", "removelandprotection2", "rlp", "removelandprotection" });

    public override string getDescription() =>
        "CylaLix: remove land-claim block(s) by owner id or coordinates (native, no proximity needed).";

    public override string getHelp() =>
        "rlp2 <platformId e.g. Steam_7656.../EOS_...>   -> remove ALL that owner's claims\n" +
        "rlp2 <x> <y> <z>                              -> remove the claim at that block";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        var persistentPlayers = GameManager.Instance.persistentPlayers;
        if (persistentPlayers == null)
        {
            SdtdConsole.Instance.Output("rlp2: persistentPlayers unavailable");
            return;
        }

        var victims = new List<Vector3i>();
        // Three integer arguments take the coordinate path. Anything else with at least one
        // argument is read as an owner id, so "rlp2 10 20" is parsed as a platform id string.
        if (_params.Count >= 3 && int.TryParse(_params[0], out int cx)
            && int.TryParse(_params[1], out int cy) && int.TryParse(_params[2], out int cz))
        {
            var pos = new Vector3i(cx, cy, cz);
            // A block with no recorded owner is refused here, so a coordinate reaches the removal
            // call only if the game lists a claim there.
            if (persistentPlayers.GetLandProtectionBlockOwner(pos) == null)
            {
                SdtdConsole.Instance.Output("rlp2: no claim at that block");
                return;
            }
            victims.Add(pos);
        }
        else if (_params.Count >= 1)
        {
            // The argument must be a combined platform id string. A player name does not resolve
            // and ends with the "no player data" message.
            PlatformUserIdentifierAbs id = PlatformUserIdentifierAbs.FromCombinedString(_params[0]);
            PersistentPlayerData data = id != null ? persistentPlayers.GetPlayerData(id) : null;
            if (data == null)
            {
                SdtdConsole.Instance.Output($"rlp2: no player data for {_params[0]}");
                return;
            }
            // A failed read leaves victims empty, and the owner is then reported as having no
            // claims.
            try { victims.AddRange(data.GetLandProtectionBlocks()); } catch { /* cosmetic */ }
            if (victims.Count == 0)
            {
                SdtdConsole.Instance.Output("rlp2: that owner has no claims");
                return;
            }
        }
        else
        {
            SdtdConsole.Instance.Output("usage: rlp2 <platformId | x y z>");
            return;
        }

        int verified = 0;
        foreach (var p in victims)
        {
            // Blocks are removed one at a time. A failure prints its error and whether the outcome
            // is unknown, and the loop goes on to the next block.
            RemoveLandClaimResponse result = LandClaimRemoval.Remove(new RemoveLandClaimRequest
            {
                X = p.x, Y = p.y, Z = p.z
            });
            if (result.Ok)
            {
                verified++;
            }
            else
            {
                SdtdConsole.Instance.Output(
                    $"rlp2: {p}: {result.Error}; outcomeUnknown={result.OutcomeUnknown}");
            }
        }
        // The summary shows verified removals over attempted ones; for example, 3/5 when two
        // removals reported failure.
        SdtdConsole.Instance.Output($"rlp2: verified removal of {verified}/{victims.Count} land-claim block(s).");
    }

}

public static class PrismaCompat
{
    /// <summary>
    /// _sync guards the configured flag, the command prefix and the file paths. _enabled is
    /// volatile so that Cmds and KeepPlus can read it without taking the lock.
    /// </summary>
    static readonly object _sync = new object();
    static volatile bool _enabled;
    /// <summary>
    /// Only the configured flag is saved. _enabled adds PrismaCore detection on top of it, so an
    /// enable caused by the assembly is never written to the file.
    /// </summary>
    static bool _configuredEnabled;
    static string _commandPrefix = "/";
    static string _primaryPath;
    static string _backupPath;
    static string _legacyBackupPath;

    public static bool Enabled => _enabled;
    internal static bool ConfiguredEnabled
    {
        get { lock (_sync) { return _configuredEnabled; } }
    }

    /// <summary>
    /// Runs once, before the first use of any PrismaCompat member, so the first Cmds call already
    /// sees the loaded flag. If anything throws, compatibility is treated as off.
    /// </summary>
    static PrismaCompat()
    {
        try
        {
            _configuredEnabled = LoadFlagFromLocalJson();
            bool ext = ExternalPrismaAssemblyLoaded();
            _enabled = _configuredEnabled || ext;
        }
        catch
        {
            // Safe default: assume not present, keep classic RB registration.
            _enabled = false;
        }
    }

    /// <summary>
    /// Any loaded assembly whose name contains "PrismaCore", ignoring case, counts as present.
    /// </summary>
    static bool ExternalPrismaAssemblyLoaded()
    {
        // Match on the PrismaCore assembly name.
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = asm.GetName().Name ?? "";
                if (n.IndexOf("PrismaCore", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }
        catch { /* cosmetic */ }
        return false;
    }

    /// <summary>
    /// Reads the primary file, then the data-folder mirror, then the legacy file. The first JSON
    /// object with an "enabled" key decides the flag. A "commandPrefix" found in an earlier file
    /// that has no "enabled" key still takes effect. If no file has the key, the flag is false.
    /// </summary>
    static bool LoadFlagFromLocalJson()
    {
        string modFolder = AgentMod.ResolveModFolder();
        _primaryPath = System.IO.Path.Combine(modFolder, "prismaCompat.json");
        try { _backupPath = CylaLixPaths.DataFile(modFolder, "prismaCompat.json"); } catch { _backupPath = null; }
        try { _legacyBackupPath = CylaLixPaths.LegacyServerRootFile(modFolder, "prismaCompat.json"); } catch { _legacyBackupPath = null; }
        foreach (var path in new[] { _primaryPath, _backupPath, _legacyBackupPath })
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) continue;
                var raw = System.IO.File.ReadAllText(path);
                var o = Newtonsoft.Json.Linq.JToken.Parse(raw) as Newtonsoft.Json.Linq.JObject;
                if (o == null) continue;
                if (o["commandPrefix"] != null) _commandPrefix = NormalizePrefix((string)o["commandPrefix"]);
                if (o["enabled"] != null) return o["enabled"].Value<bool>();
            }
            catch { /* try next mirror */ }
        }
        return false;
    }

    /// <summary>
    /// Only refreshes the paths that Save writes to; the current flag and prefix are not changed.
    /// </summary>
    public static void Initialize(string modFolder)
    {
        // Re-resolve the persistence paths once the mod folder is known.
        try
        {
            lock (_sync)
            {
                _primaryPath = System.IO.Path.Combine(modFolder, "prismaCompat.json");
                try { _backupPath = CylaLixPaths.DataFile(modFolder, "prismaCompat.json"); } catch { _backupPath = null; }
                try { _legacyBackupPath = CylaLixPaths.LegacyServerRootFile(modFolder, "prismaCompat.json"); } catch { _legacyBackupPath = null; }
            }
        }
        catch (Exception e) { Log.Warning("[CylaLix] PrismaCompat init failed: " + e.Message); }
    }

    /// <summary>
    /// A null prefix keeps the current one. Save runs after the lock is released and reads the
    /// values again under its own lock.
    /// </summary>
    public static void Set(bool enabled, string commandPrefix = null)
    {
        lock (_sync)
        {
            _configuredEnabled = enabled;
            if (commandPrefix != null)
            {
                _commandPrefix = NormalizePrefix(commandPrefix);
            }
            // Stay enabled while a PrismaCore assembly is loaded.
            bool ext = ExternalPrismaAssemblyLoaded();
            _enabled = enabled || ext;
        }
        Save();
    }

    /// <summary>
    /// Empty or unparsable JSON becomes Set(false, null), which turns the configured flag off and
    /// keeps the prefix. For example, {"commandPrefix":"!"} sets the prefix to "!" and the
    /// configured flag to false.
    /// </summary>
    public static void ApplyJson(string json)
    {
        bool s = false; string p = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var o = Newtonsoft.Json.Linq.JToken.Parse(json) as Newtonsoft.Json.Linq.JObject;
                if (o != null)
                {
                    if (o["commandPrefix"] != null) p = (string)o["commandPrefix"];
                    if (o["enabled"] != null) s = o["enabled"].Value<bool>();
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PrismaCompat ApplyJson parse failed: " + ex.Message);
            }
        }
        Set(s, p);
    }

    /// <summary>
    /// A failure on one path is logged, and the other path is still written.
    /// </summary>
    public static void Save()
    {
        bool s;
        string p;
        lock (_sync) { s = _configuredEnabled; p = _commandPrefix; }
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(
            new { enabled = s, commandPrefix = p }, Newtonsoft.Json.Formatting.Indented);
        // Write the primary file, then the data-folder mirror. The legacy file is only read.
        foreach (var path in new[] { _primaryPath, _backupPath })
        {
            try
            {
                if (string.IsNullOrEmpty(path)) continue;
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(path, json);
            }
            catch (Exception e)
            { Log.Warning($"[CylaLix] PrismaCompat persist ({path}): " + e.Message); }
        }
    }

    /// <summary>Leading char for Prisma shortcuts (default '/').</summary>
    public static string CommandPrefix { get { lock (_sync) { return _commandPrefix; } } }

    /// <summary>
    /// Keeps the first non-blank character only when it is neither a letter nor a digit: "!cmd"
    /// gives "!", while "a", "7" or blank input fall back to "/".
    /// </summary>
    static string NormalizePrefix(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "/";
        char c = value.Trim()[0];
        return (!char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c)) ? c.ToString() : "/";
    }

    /// <summary>
    /// Pick the CylaLix console token list based on the Prisma-compat flag.
    /// </summary>
    public static string[] Cmds(string suppressKey, string[] rbNative, params string[] prismaClassic)
    {
        // With the flag off, the result is rbNative followed by prismaClassic; for example,
        // Cmds("llp", null, "llp", "listlandprotection") yields both tokens.
        if (!_enabled)
        {
            // Prisma off: register the real tokens.
            if (rbNative == null) rbNative = Array.Empty<string>();
            if (prismaClassic == null || prismaClassic.Length == 0) return rbNative;
            var merged = new string[rbNative.Length + prismaClassic.Length];
            rbNative.CopyTo(merged, 0);
            prismaClassic.CopyTo(merged, rbNative.Length);
            return merged;
        }
        // Prisma on: register a non-colliding placeholder token so Prisma answers the real name.
        return new[] { "rb-disabled-" + suppressKey };
    }

    /// <summary>
    /// Returns the same array whatever the flag says.
    /// </summary>
    public static string[] Keep(string[] tokens) => tokens;

    /// <summary>Always-keep tokens plus, ONLY when the flag is off, classic tokens.</summary>
    public static string[] KeepPlus(string[] alwaysKeep, string[] dropWhenOn)
    {
        // KeepPlus({"a"}, {"b"}) gives {"a","b"} with the flag off and {"a"} with it on.
        if (_enabled || dropWhenOn == null || dropWhenOn.Length == 0) return alwaysKeep;
        var u = new string[alwaysKeep.Length + dropWhenOn.Length];
        alwaysKeep.CopyTo(u, 0);
        dropWhenOn.CopyTo(u, alwaysKeep.Length);
        return u;
    }

    /// <summary>
    /// Lowercase tokens OUR RB chat layer answers (/stats, /bed, /bag, /who, /return,
    /// /rt, /back, /nearby, PrismaAlias tokens...). Cached.
    /// </summary>
    static HashSet<string> _ownedChat;
    public static HashSet<string> OwnedChatTokens
    {
        get
        {
            // The set is built on first access and then reused. It does not depend on the flag and
            // is not rebuilt later.
            if (_ownedChat != null) return _ownedChat;
            var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If reading the alias tokens fails, the set holds only the fixed list below.
            try { foreach (var t in PrismaAlias.ActiveTokens) h.Add(t); } catch { }
            foreach (var t in new[] {
                "stats", "bed", "bag", "players", "who", "time",
                "return", "back", "rt", "nearby", "seen", "lastseen", "loctrack",
            }) h.Add(t);
            _ownedChat = h;
            return h;
        }
    }
}
