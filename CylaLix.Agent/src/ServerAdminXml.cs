/*
 * Reads the server's admin XML file and serverconfig.xml without writing either. ServerAdminXml
 * takes the admin file name from the AdminFileName property of the config that
 * ConfigFileArg.Resolve finds, then probes a fixed list of folders for it. Each reader loads the
 * found file and collects whitelist, admin or blacklist entries, accepting several element and
 * attribute spellings case-insensitively. Every reader returns an empty result instead of throwing
 * and reports through the optional log delegate. ServerConfigPorts scans the same config for port
 * properties to build a reserved-port set and a preferred web port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CylaLix.Agent;

/// <summary>
/// Locates and reads the running server's <c>serveradmin.xml</c>. The file name comes from
/// the AdminFileName config property (default serveradmin.xml). The lookup tries
/// <c>…/UserData/Saves</c>, then <c>…/UserData</c> (as resolved by GameIO.GetUserGameDataDir),
/// then the server root. Returns a null path if the file is not found.
/// </summary>
public static class ServerAdminXml
{
    /// <summary>
    /// Path is null when no candidate existed; Source names the folder that matched, or holds
    /// "none" or "config-unavailable" when nothing was found or the config could not be read.
    /// </summary>
    public sealed class Resolved { public string? Path; public string Source = ""; }

    public static Resolved ResolvePath(System.Action<string>? log = null)
    {
        // A no-op logger replaces null so the rest of the method needs no null checks.
        log ??= _ => { };
        // The success flag is ignored here: if the config read fails, fileName keeps the default
        // and the lookup still runs.
        ReadAdminFileNameFromConfig(out var fileName, log);
        return ResolvePath(fileName, log);
    }

    private static Resolved ResolvePath(string fileName, System.Action<string> log)
    {
        // ORDER MATTERS: UserData/Saves first, then UserData root, then the server root.
        string? userData = null;
        // Failing to get the user data folder only drops the two UserData candidates; the server
        // root is still tried.
        try { userData = GameIO.GetUserGameDataDir(); }
        catch { }
        var candidates = new List<(string path, string source)>();
        if (!string.IsNullOrEmpty(userData))
        {
            candidates.Add((Path.Combine(userData, "Saves", fileName), "UserData/Saves"));
            candidates.Add((Path.Combine(userData, fileName), "UserData"));
        }
        // Derive the ServerRoot candidate per-call via AppDomain.BaseDirectory.
        try
        {
            // The server root is the parent of the app base directory, e.g. base "C:\srv\bin\"
            // gives "C:\srv".
            var serverRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            candidates.Add((Path.Combine(serverRoot, fileName), "ServerRoot"));
        }
        catch { }
        // The first existing file wins; an exception on one candidate just moves to the next.
        foreach (var (path, source) in candidates)
        {
            try
            {
                if (File.Exists(path)) return new Resolved { Path = path, Source = source };
            }
            catch { }
        }
        log($"serveradmin.xml not found via UserData/Saves, UserData, or ServerRoot (AdminFileName='{fileName}')");
        return new Resolved { Source = "none" };
    }

    public sealed class Whitelisted
    {
        /// <summary>
        /// Holds whichever id attribute was found (steamID, userid or id), trimmed.
        /// </summary>
        public string SteamId = "";
        public string? Name;
        public string? Platform;
    }

    public static List<Whitelisted> ReadWhitelist(System.Action<string>? log = null)
    {
        log ??= _ => { };
        var r = ResolvePath(log);
        if (r.Path == null) return new List<Whitelisted>();
        // Any load or parse error yields an empty list plus a log line naming source and path, the
        // same result as a file with no entries.
        try
        {
            // Descendants() searches the whole tree, so matching elements count wherever they sit
            // in the file.
            var doc = XDocument.Load(r.Path);
            // tolerate case and attribute-name variants of <whitelisted>
            var elems = doc.Descendants().Where(e => e.Name.LocalName.Equals("whitelisted", StringComparison.OrdinalIgnoreCase));
            var list = new List<Whitelisted>();
            foreach (var e in elems)
            {
                // Ids are tried in the order steamID, userid, id, each matched case-insensitively
                // by Attr; entries with none, or only whitespace, are skipped.
                var id = Attr(e, "steamID") ?? Attr(e, "userid") ?? Attr(e, "id") ?? "";
                if (string.IsNullOrWhiteSpace(id)) continue;
                list.Add(new Whitelisted { SteamId = id.Trim(), Name = Attr(e, "name"), Platform = Attr(e, "platform") });
            }
            log($"serveradmin.xml whitelist: {list.Count} entries from {r.Source}");
            return list;
        }
        catch (System.Exception ex) { log($"serveradmin.xml whitelist read failed ({r.Source} {r.Path}): {ex.Message}"); return new List<Whitelisted>(); }
    }

    /// <summary>The <c>&lt;admin&gt;</c> principals with their numeric permission level.</summary>
    public sealed class AdminUser
    {
        public string SteamId = "";
        public string? Name;
        public int PermissionLevel;
    }

    public static List<AdminUser> ReadAdmins(System.Action<string>? log = null)
    {
        log ??= _ => { };
        var r = ResolvePath(log);
        if (r.Path == null) return new List<AdminUser>();
        try
        {
            var doc = XDocument.Load(r.Path);
            // tolerate the element being <admin> or <user>
            var elems = doc.Descendants().Where(e =>
                e.Name.LocalName.Equals("admin", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("user", StringComparison.OrdinalIgnoreCase));
            var list = new List<AdminUser>();
            foreach (var e in elems)
            {
                var id = Attr(e, "steamID") ?? Attr(e, "userid") ?? Attr(e, "id") ?? "";
                if (string.IsNullOrWhiteSpace(id)) continue;
                // A missing level and an unparsable one both become 1000, e.g.
                // permission_level="abc" gives 1000 while "0" gives 0.
                var v = Attr(e, "permission_level") ?? Attr(e, "permissionlevel") ?? "1000";
                if (!int.TryParse(v, out var lvl)) lvl = 1000;
                list.Add(new AdminUser { SteamId = id.Trim(), PermissionLevel = lvl, Name = Attr(e, "name") });
            }
            log($"serveradmin.xml admins: {list.Count} entries from {r.Source}");
            return list;
        }
        catch (System.Exception ex) { log($"serveradmin.xml admins read failed ({r.Source} {r.Path}): {ex.Message}"); return new List<AdminUser>(); }
    }

    /// <summary>Read-only scan of the blacklist entries
    /// (<c>&lt;blacklisted userid=".." name=".." platform=".."&gt;</c>). Never writes the file.</summary>
    public sealed class Banned
    {
        public string PlatformId = "";
        public string? Name;
        public string? Platform;
        public string? Reason;
        /// <summary>
        /// Reason and UnbanDate are kept as raw attribute text; no date parsing happens here.
        /// </summary>
        public string? UnbanDate;
    }

    /// <summary>
    /// ReadSucceeded tells a file that parsed with zero entries apart from a missing config,
    /// missing file or failed read, all of which leave Entries empty.
    /// </summary>
    public sealed class BlacklistRead
    {
        public Resolved File = new Resolved();
        public List<Banned> Entries = new List<Banned>();
        public bool ReadSucceeded;
    }

    /// <summary>
    /// Discards the status; use ReadBlacklistWithStatus when an empty list must be told apart from
    /// a failure.
    /// </summary>
    public static List<Banned> ReadBlacklist(System.Action<string>? log = null)
        => ReadBlacklistWithStatus(log).Entries;

    public static BlacklistRead ReadBlacklistWithStatus(System.Action<string>? log = null)
    {
        log ??= _ => { };
        // Unlike the whitelist and admin readers, a failed config read stops here instead of
        // falling back to the default file name.
        if (!ReadAdminFileNameFromConfig(out var fileName, log))
            return new BlacklistRead { File = new Resolved { Source = "config-unavailable" } };
        var r = ResolvePath(fileName, log);
        var result = new BlacklistRead { File = r };
        if (r.Path == null) return result;
        try
        {
            var doc = XDocument.Load(r.Path);
            var elems = doc.Descendants().Where(e =>
                e.Name.LocalName.Equals("blacklisted", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("ban", StringComparison.OrdinalIgnoreCase));
            var list = new List<Banned>();
            foreach (var e in elems)
            {
                // The blacklist tries userid first, while the whitelist and admin readers try
                // steamID first.
                var id = Attr(e, "userid") ?? Attr(e, "steamID") ?? Attr(e, "id") ?? "";
                if (string.IsNullOrWhiteSpace(id)) continue;
                list.Add(new Banned
                {
                    PlatformId = id.Trim(),
                    Name = Attr(e, "name"),
                    Platform = Attr(e, "platform"),
                    Reason = Attr(e, "reason"),
                    UnbanDate = Attr(e, "unbandate") ?? Attr(e, "unbanDate"),
                });
            }
            log($"serveradmin.xml blacklist: {list.Count} entries from {r.Source}");
            result.Entries = list;
            // Set only after the whole document was scanned without an exception.
            result.ReadSucceeded = true;
            return result;
        }
        catch (System.Exception ex) { log($"serveradmin.xml blacklist read failed ({r.Source} {r.Path}): {ex.Message}"); return result; }
    }

    /// <summary>
    /// Returns false only when loading or scanning the config threw; a missing config or a missing
    /// or blank AdminFileName keeps "serveradmin.xml" and returns true, and the first non-blank
    /// AdminFileName wins.
    /// </summary>
    private static bool ReadAdminFileNameFromConfig(out string fileName, System.Action<string> log)
    {
        fileName = "serveradmin.xml";
        try
        {
            var resolved = ConfigFileArg.Resolve();
            if (resolved.Path == null) return true;
            // Descendants("property") matches the element name exactly and case-sensitively, while
            // the name attribute's value is compared ignoring case.
            foreach (var e in XDocument.Load(resolved.Path).Descendants("property"))
            {
                var name = e.Attribute("name")?.Value;
                if (!string.Equals(name, "AdminFileName", StringComparison.OrdinalIgnoreCase)) continue;
                var value = e.Attribute("value")?.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    fileName = value.Trim();
                    return true;
                }
            }
        }
        catch (System.Exception ex)
        {
            log($"serveradmin.xml configuration read failed: {ex.Message}");
            return false;
        }
        return true;
    }

    private static string? Attr(XElement e, string name)
        => e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
}

/// <summary>Read-only port-reservation snapshot from serverconfig.xml: every <c>*Port</c>
/// property, the two ports above ServerPort, and the preferred WebDashboard/ControlPanel port.</summary>
public static class ServerConfigPorts
{
    public sealed class Result
    {
        /// <summary>
        /// Stays empty when no config is found; on a parse error, ports added before the exception
        /// are kept.
        /// </summary>
        public HashSet<int> Reserved = new HashSet<int>();
        public int WebPort;
        public string? Source;
    }

    public static Result Read(System.Action<string>? log = null)
    {
        log ??= _ => { };
        var result = new Result();

        // Skip when no config file is found (see ConfigFileArg).
        var resolved = ConfigFileArg.Resolve();
        if (resolved.Path == null)
        {
            log("serverconfig.xml not found via launch arg or probe paths; skipping port reservation");
            return result;
        }
        log($"using serverconfig: {resolved.Path} ({resolved.Source})");
        var path = resolved.Path;
        result.Source = path;

        // Each holds the last valid value seen for its property; WebDashboardPort takes precedence
        // over ControlPanelPort.
        int web = 0, control = 0;
        try
        {
            var doc = XDocument.Load(path);
            foreach (var e in doc.Descendants("property"))
            {
                var name = e.Attribute("name")?.Value;
                var val = e.Attribute("value")?.Value;
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(val)) continue;
                // Any property whose name ends in "Port", in any case, is considered, e.g.
                // "ServerPort" or "WebDashboardPort".
                if (!name.EndsWith("Port", StringComparison.OrdinalIgnoreCase)) continue;
                // Non-numeric values and values outside 1024–65535 are ignored entirely, so they
                // neither reserve a port nor set WebPort.
                if (!int.TryParse(val, out var p) || p < 1024 || p > 65535) continue;
                // Reserve the port; for ServerPort also the two consecutive ports above it.
                result.Reserved.Add(p);
                // E.g. ServerPort 26900 reserves 26900, 26901 and 26902; at 65534 only 65534 and
                // 65535 are added.
                if (string.Equals(name, "ServerPort", StringComparison.OrdinalIgnoreCase))
                {
                    for (int off = 1; off <= 2; off++)
                        if (p + off <= 65535) result.Reserved.Add(p + off);
                }
                if (string.Equals(name, "WebDashboardPort", StringComparison.OrdinalIgnoreCase)) web = p;
                else if (string.Equals(name, "ControlPanelPort", StringComparison.OrdinalIgnoreCase)) control = p;
            }
            // WebPort stays 0 if neither property held a valid port or the parse failed before
            // this line.
            result.WebPort = (web > 0) ? web : control;
        }
        catch (System.Exception ex) { log($"could not parse serverconfig.xml '{path}': {ex.Message}"); }
        return result;
    }
}
