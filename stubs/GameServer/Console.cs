// Stand-in for the game server: the server console, its own commands and the commands found in loaded assemblies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps a case-insensitive table from command names to commands. It holds the built-in commands
/// registered in the constructor and each concrete ConsoleCmdAbstract subclass with a parameterless
/// constructor found in a loaded, non-dynamic assembly; each assembly is scanned only once. When
/// two commands share a name, the one registered first keeps it. ExecuteSync splits the line with
/// Tokenize (quotes group words, an empty quoted pair gives an empty token) and looks up the first
/// token. For a client caller it refuses the command when the caller's permission level is above
/// the command's DefaultPermissionLevel; a null client skips this check. Output lines go to a
/// thread-static capture list that is returned to the caller, and nested runs restore the outer
/// list; with no run active, they go to the log.
/// </summary>
public struct CommandSenderInfo
{
    public ClientInfo RemoteClientInfo;
    public bool IsLocalGame;
    public string Source;
}

public interface IConsoleCommand
{
    string[] GetCommands();
    string GetDescription();
    string GetHelp();
    int DefaultPermissionLevel { get; }
    void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public abstract class ConsoleCmdAbstract : IConsoleCommand
{
    public abstract string[] getCommands();
    public abstract string getDescription();
    public virtual string getHelp() => null;
    public virtual int DefaultPermissionLevel { get; set; }
    public virtual bool IsExecuteOnClient => false;
    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
    public string[] GetCommands() => getCommands();
    public string GetDescription() => getDescription();
    public string GetHelp() => getHelp();
}

public static class ConsoleHelper
{
    /// <summary>Finds an online client by entity id, platform id or (optionally) name or IP.</summary>
    public static ClientInfo ParseParamIdOrName(string _param, bool _considerIps = true, bool _considerNames = false)
        => ConnectionManager.Instance?.Clients.GetForNameOrId(_param, _considerIps, true);
}

public class SdtdConsole : SingletonMonoBehaviour<SdtdConsole>
{
    public new static SdtdConsole Instance { get => SingletonMonoBehaviour<SdtdConsole>.Instance; set => SingletonMonoBehaviour<SdtdConsole>.Instance = value; }

    private readonly List<IConsoleCommand> m_Commands = new List<IConsoleCommand>();
    private readonly Dictionary<string, IConsoleCommand> commandsByName = new Dictionary<string, IConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
    [ThreadStatic] private static List<string> capture;
    /// <summary>Set by the shutdown command; the host stops when it sees it.</summary>
    public bool ShutdownRequested;

    public SdtdConsole()
    {
        Add(new GameCmd(new[] { "teleportplayer", "tele" }, "Teleport a player", 0, CmdTeleport));
        Add(new GameCmd(new[] { "kick" }, "Kick a player", 0, CmdKick));
        Add(new GameCmd(new[] { "ban" }, "Ban or unban a player", 0, CmdBan));
        Add(new GameCmd(new[] { "saveworld", "sa" }, "Save the world", 0, (p, s) => { GameManager.Instance.SaveWorld(); Output("World saved"); }));
        Add(new GameCmd(new[] { "shutdown" }, "Shut down the server", 0, (p, s) => { Output("Shutting server down..."); ShutdownRequested = true; GameManager.Instance.OnApplicationQuit(); }));
        Add(new GameCmd(new[] { "listplayers", "lp" }, "List online players", 1000, CmdListPlayers));
        Add(new GameCmd(new[] { "say" }, "Send a chat line as the server", 0, (p, s) => GameManager.Instance.ChatMessageServer(null, EChatType.Global, -1, string.Join(" ", p), null, EMessageSender.Server)));
        Add(new GameCmd(new[] { "prefab" }, "prefab place <name> <x> <y> <z> <rotation>", 0, CmdPrefab));
        Add(new GameCmd(new[] { "chunkreset", "cr" }, "chunkreset <x1> <z1> <x2> <z2>: regenerate the chunks of a block area", 0, CmdChunkReset));
        Add(new GameCmd(new[] { "help" }, "List commands", 1000, (p, s) => { foreach (var c in m_Commands) Output(string.Join(", ", c.GetCommands()) + " => " + c.GetDescription()); }));
    }

    public List<IConsoleCommand> GetCommands() { ScanAssemblies(); lock (m_Commands) return new List<IConsoleCommand>(m_Commands); }

    private void Add(IConsoleCommand _cmd)
    {
        lock (m_Commands)
        {
            m_Commands.Add(_cmd);
            foreach (var n in _cmd.GetCommands() ?? new string[0]) if (!string.IsNullOrEmpty(n) && !commandsByName.ContainsKey(n)) commandsByName[n] = _cmd;
        }
    }

    /// <summary>Registers the commands (ConsoleCmdAbstract subclasses) of assemblies not seen yet, as the game does after loading mods.</summary>
    public void ScanAssemblies()
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            lock (scanned) if (!scanned.Add(asm)) continue;
            if (asm.IsDynamic) continue;
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                if (t.IsAbstract || !typeof(ConsoleCmdAbstract).IsAssignableFrom(t) || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) continue;
                try { Add((IConsoleCommand)Activator.CreateInstance(t, true)); }
                catch (Exception ex) { Log.Warning("Console command " + t.FullName + " could not be created: " + ex.Message); }
            }
        }
    }

    /// <summary>Prints a line to whoever runs the current command (the log when none).</summary>
    public void Output(string _line)
    {
        if (capture != null) capture.Add(_line); else Log.Out(_line);
    }
    public void Output(string _format, params object[] _args) => Output(string.Format(_format, _args));

    public List<string> ExecuteSync(string _command, ClientInfo _cInfo) => ExecuteSync(_command, _cInfo, _cInfo == null ? "Server" : "client " + _cInfo.playerName);

    /// <summary>Runs one console line through the matching command and returns what it printed.</summary>
    public List<string> ExecuteSync(string _command, ClientInfo _cInfo, string _source)
    {
        var outer = capture;
        var lines = new List<string>();
        capture = lines;
        try
        {
            if (string.IsNullOrWhiteSpace(_command)) return lines;
            ScanAssemblies();
            var parts = Tokenize(_command.Trim());
            string name = parts[0];
            parts.RemoveAt(0);
            Log.Out("Executing command '" + _command.Trim() + "' by " + _source);
            IConsoleCommand cmd;
            lock (m_Commands) commandsByName.TryGetValue(name, out cmd);
            if (cmd == null) { Output("*** ERROR: unknown command '" + name + "'"); return lines; }
            if (_cInfo != null)
            {
                int level = GameManager.Instance?.adminTools.Users.GetUserPermissionLevel(_cInfo) ?? 1000;
                if (level > cmd.DefaultPermissionLevel) { Output("*** ERROR: you are not allowed to run '" + name + "'"); return lines; }
            }
            try { cmd.Execute(parts, new CommandSenderInfo { RemoteClientInfo = _cInfo, IsLocalGame = false, Source = _source }); }
            catch (Exception e) { Output("*** ERROR: executing command '" + name + "' failed: " + e.Message); Log.Exception(e); }
            return lines;
        }
        finally { capture = outer; }
    }

    /// <summary>Splits on spaces; double quotes group words.</summary>
    public static List<string> Tokenize(string _line)
    {
        var result = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in _line)
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (c == ' ' && !quoted) { if (any || cur.Length > 0) result.Add(cur.ToString()); cur.Clear(); any = false; continue; }
            cur.Append(c);
        }
        if (any || cur.Length > 0) result.Add(cur.ToString());
        if (result.Count == 0) result.Add("");
        return result;
    }

    private sealed class GameCmd : IConsoleCommand
    {
        private readonly string[] names; private readonly string desc; private readonly Action<List<string>, CommandSenderInfo> run;
        public GameCmd(string[] _names, string _desc, int _level, Action<List<string>, CommandSenderInfo> _run) { names = _names; desc = _desc; DefaultPermissionLevel = _level; run = _run; }
        public string[] GetCommands() => names;
        public string GetDescription() => desc;
        public string GetHelp() => desc;
        public int DefaultPermissionLevel { get; }
        public void Execute(List<string> _params, CommandSenderInfo _senderInfo) => run(_params, _senderInfo);
    }

    // ---- the game's own commands ----

    private void CmdTeleport(List<string> p, CommandSenderInfo s)
    {
        var gm = GameManager.Instance;
        if (p.Count != 2 && p.Count != 4) { Output("Usage: teleportplayer <entity id / player name / user id> <x> <y> <z> | <target player>"); return; }
        var ci = ConsoleHelper.ParseParamIdOrName(p[0]);
        if (ci == null || !(gm.World.GetEntity(ci.entityId) is EntityPlayer player)) { Output("Playername or entity/userid id not found."); return; }
        Vector3 dest;
        if (p.Count == 2)
        {
            var target = ConsoleHelper.ParseParamIdOrName(p[1]);
            if (target == null || !(gm.World.GetEntity(target.entityId) is EntityPlayer tp)) { Output("Target playername or entity/userid id not found."); return; }
            dest = tp.position;
        }
        else
        {
            if (!int.TryParse(p[1], out int x) || !int.TryParse(p[2], out int y) || !int.TryParse(p[3], out int z)) { Output("x, y and z must be integers"); return; }
            if (y == -1) y = gm.World.GetHeight(x, z) + 1;
            dest = new Vector3(x, y, z);
        }
        // A successful teleport prints nothing, as the callers expect (any output is read as a failure).
        gm.RespawnPlayer(ci, dest, RespawnType.Teleport);
    }

    private void CmdChunkReset(List<string> p, CommandSenderInfo s)
    {
        if (p.Count != 4 || !int.TryParse(p[0], out int x1) || !int.TryParse(p[1], out int z1) || !int.TryParse(p[2], out int x2) || !int.TryParse(p[3], out int z2)) { Output("Invalid arguments"); return; }
        int cx1 = World.toChunkXZ(Math.Min(x1, x2)), cz1 = World.toChunkXZ(Math.Min(z1, z2)), cx2 = World.toChunkXZ(Math.Max(x1, x2)), cz2 = World.toChunkXZ(Math.Max(z1, z2));
        if ((long)(cx2 - cx1 + 1) * (cz2 - cz1 + 1) > 65536) { Output("area too big"); return; }
        var world = GameManager.Instance.World;
        for (int cx = cx1; cx <= cx2; cx++)
            for (int cz = cz1; cz <= cz2; cz++) world.GetChunkSync(cx, cz)?.Regenerate();
        Output("Reset chunks covering area " + x1 + "/" + z1 + " to " + x2 + "/" + z2 + " (chunk coordinates " + cx1 + "/" + cz1 + " to " + cx2 + "/" + cz2 + ")");
    }

    private void CmdKick(List<string> p, CommandSenderInfo s)
    {
        if (p.Count < 1) { Output("Usage: kick <player name / entity id / user id> [reason]"); return; }
        var ci = ConsoleHelper.ParseParamIdOrName(p[0]);
        if (ci == null) { Output("Playername or entity/userid id not found."); return; }
        string reason = p.Count > 1 ? p[1] : string.Empty;
        GameUtils.KickPlayerForClientInfo(ci, new GameUtils.KickPlayerData(GameUtils.EKickReason.ManualKick, 0, default, reason));
        Output("Kicked " + ci.playerName + (reason.Length > 0 ? ": " + reason : ""));
    }

    private void CmdBan(List<string> p, CommandSenderInfo s)
    {
        var gm = GameManager.Instance;
        if (p.Count >= 2 && p[0] == "remove")
        {
            var rid = PlatformUserIdentifierAbs.FromCombinedString(p[1], false) ?? ConsoleHelper.ParseParamIdOrName(p[1])?.InternalId;
            if (rid == null) { Output("Not a valid user id: " + p[1]); return; }
            gm.adminTools.Blacklist.RemoveBan(rid);
            Output("Removed ban of " + rid.CombinedString);
            return;
        }
        if (p.Count >= 4 && p[0] == "add")
        {
            var online = ConsoleHelper.ParseParamIdOrName(p[1]);
            var id = PlatformUserIdentifierAbs.FromCombinedString(p[1], false) ?? online?.InternalId;
            if (id == null) { Output("Not a valid user id or online player: " + p[1]); return; }
            if (!int.TryParse(p[2], out int amount)) { Output("Duration must be a number"); return; }
            DateTime now = DateTime.Now, until;
            switch (p[3].ToLowerInvariant().TrimEnd('s'))
            {
                case "minute": until = now.AddMinutes(amount); break;
                case "hour": until = now.AddHours(amount); break;
                case "day": until = now.AddDays(amount); break;
                case "week": until = now.AddDays(7.0 * amount); break;
                case "month": until = now.AddMonths(Math.Min(amount, 9999 * 12)); break;
                case "year": until = amount >= 9000 ? DateTime.MaxValue : now.AddYears(amount); break;
                default: Output("Unknown duration unit: " + p[3]); return;
            }
            string reason = p.Count > 4 ? string.Join(" ", p.Skip(4)) : "";
            gm.adminTools.Blacklist.AddBan(id, until, reason);
            Output("Banned " + id.CombinedString + " until " + until.ToString("u", CultureInfo.InvariantCulture) + (reason.Length > 0 ? ": " + reason : ""));
            if (online != null) GameUtils.KickPlayerForClientInfo(online, new GameUtils.KickPlayerData(GameUtils.EKickReason.Banned, 0, until, reason));
            return;
        }
        if (p.Count >= 1 && p[0] == "list")
        {
            foreach (var kv in gm.adminTools.Blacklist.Bans) Output(kv.Key.CombinedString + " until " + kv.Value.Until.ToString("u", CultureInfo.InvariantCulture) + " " + kv.Value.Reason);
            return;
        }
        Output("Usage: ban add <id> <duration> <unit> [reason] | ban remove <id> | ban list");
    }

    private void CmdListPlayers(List<string> p, CommandSenderInfo s)
    {
        var gm = GameManager.Instance;
        int n = 0;
        foreach (var ci in ConnectionManager.Instance.Clients.List)
        {
            var e = gm.World.GetEntity(ci.entityId) as EntityPlayer;
            Output(++n + ". id=" + ci.entityId + ", " + ci.playerName + ", pos=" + (e?.position.ToString() ?? "?") + ", health=" + (e?.Health ?? 0) + ", pltfmid=" + ci.PlatformId?.CombinedString + ", crossid=" + ci.CrossplatformId?.CombinedString + ", ip=" + ci.ip + ", ping=" + ci.ping);
        }
        Output("Total of " + n + " in the game");
    }

    private void CmdPrefab(List<string> p, CommandSenderInfo s)
    {
        if (p.Count < 5 || p[0] != "place") { Output("Usage: prefab place <name> <x> <y> <z> [rotation]"); return; }
        if (!int.TryParse(p[2], out int x) || !int.TryParse(p[3], out int y) || !int.TryParse(p[4], out int z)) { Output("x, y and z must be integers"); return; }
        int rot = p.Count > 5 && int.TryParse(p[5], out int r) ? r : 0;
        var prefab = new Prefab();
        var loc = PathAbstractions.PrefabsSearchPaths.GetLocation(p[1]);
        if (loc == null || loc.Type == PathAbstractions.EAbstractedLocationType.None || !prefab.Load(loc, true, true, false, false)) { Output("Prefab not found: " + p[1]); return; }
        if (rot != 0) prefab.RotateY(false, rot);
        prefab.CopyBlocksIntoWorld(GameManager.Instance.World, new Vector3i(x, y, z));
        Output("Placed prefab " + p[1] + " at " + x + " " + y + " " + z);
    }
}
