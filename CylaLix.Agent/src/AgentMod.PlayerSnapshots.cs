/*
 * Builds per-player snapshots from connected clients and their spawned entities, then reduces them
 * to public DTOs filtered by privacy settings. SnapshotStudioPlayers reads game state on the main
 * thread and calls SnapshotPlayer for each non-null client. It then applies StudioDisplayName,
 * StudioPingBand and the location label chosen by the privacy mode. The Normalize helpers map
 * free-form settings onto the fixed mode strings that those helpers compare against. The file also
 * copies region files with a last-write-time check and sanitizes backup names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Noemax.GZip;
using CylaLix.Protocol;
using LogLibrary;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
#region XUI studio presence
private static readonly object FightArenaSpawnReceiptsGate = new object();
private static string _runningVersion = "";
private static readonly object PlayerCVarDefinitionsGate = new object();
private static volatile bool _deathMapEnabled = true;
private static volatile string _xuiLiveLocationPrivacy = "hidden";
private static DateTime _xuiLiveNextPublishUtc = DateTime.MinValue;
private static readonly Dictionary<int, float[]> _xuiLiveLastByEntity = new Dictionary<int, float[]>();
private static readonly HashSet<int> _xuiLiveDepartingEntities = new HashSet<int>();
private static readonly object _xuiWalletLock = new object();
private static readonly Dictionary<int, float[]> _xuiWalletByEntity = new Dictionary<int, float[]>();
private static readonly string[] XuiLiveCvarNames = { "rb_xui_world_ready", "rb_xui_online", "rb_xui_max", "rb_xui_day", "rb_xui_hour", "rb_xui_minute", "rb_xui_location", "rb_xui_level", "rb_xui_gamestage", "rb_xui_kills", "rb_xui_deaths", "rb_xui_admin", "rb_xui_coins", "rb_xui_gold", "rb_xui_role" };
private static readonly Dictionary<string, long> _recentLeftMs = new Dictionary<string, long>();
private static readonly object _recentLeftLock = new object();
#endregion

        // Snapshot of a single connected player.
        private static PlayerEntry SnapshotPlayer(ClientInfo c, World world, string locationPrivacy, bool includeIp, IReadOnlyList<string> customVarNames = null, bool exactCustomVarPresence = false)
        {
            // These fields come from ClientInfo alone, so a player who has not spawned still gets
            // an entry with name, ids and ping; Ip stays null unless includeIp is set.
            var p = new PlayerEntry { EntityId = c.entityId, Name = c.playerName ?? "", PlatformId = c.PlatformId?.ReadablePlatformUserIdentifier ?? "", SteamId = ResolveSteam64(c), EosId = c.CrossplatformId?.ReadablePlatformUserIdentifier, Ip = includeIp ? c.ip : null, Ping = c.ping };
            try
            {
                var ep = world?.GetEntity(c.entityId) as EntityPlayer;
                if (ep == null) return p;   // not spawned in yet — basic info only

                // Each stat is read in its own try, so one failing getter leaves only that field
                // at its default while the others still fill in.
                try { p.Level = ep.Progression?.Level ?? 0; } catch { }
                try { p.GameStage = ep.gameStage; } catch { }
                try { p.ZombieKills = ep.KilledZombies; } catch { }
                try { p.PlayerKills = ep.KilledPlayers; } catch { }
                try { p.Deaths = ep.Died; } catch { }
                try { p.Health = ep.Health; } catch { }
                try { p.MaxHealth = ep.GetMaxHealth(); } catch { }
                // A permission level of zero or lower counts as admin.
                try { p.IsAdmin = GameManager.Instance.adminTools.Users.GetUserPermissionLevel(c) <= 0; } catch { }

                try { p.LocationLabel = StudioLocationLabel(ep, world, locationPrivacy); } catch { }
                if (customVarNames != null)
                {
                    // The presence set is built only when names are requested; with
                    // exactCustomVarPresence, names the buffs do not enumerate are skipped instead
                    // of being queried.
                    var present = ep.Buffs == null ? new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>(
                        EnumeratePlayerCVarNames(ep.Buffs), StringComparer.Ordinal);
                    foreach (var variableName in customVarNames)
                    {
                        if (exactCustomVarPresence && !present.Contains(variableName)) continue;
                        try
                        {
                            var v = ep.Buffs?.GetCustomVar(variableName);
                            // NaN and infinite values are dropped, so CustomVars only ever holds
                            // finite numbers.
                            if (v.HasValue && !float.IsNaN(v.Value) && !float.IsInfinity(v.Value))
                                p.CustomVars[variableName] = v.Value;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Because of the outer catch, any failure returns the partly filled entry instead of
            // throwing.
            return p;
        }

        // Small per-player snapshot for the optional XUI public-player surface. No chat,
        // persistent progression database, inventory, skills, active quests, or admin
        // catalogue is collected or published.
        private static XuiStudioPlayerDto[] SnapshotStudioPlayers(string locationPrivacy, string namePrivacy, string anonymousNamePrefix, bool includePing)
        {
            XuiStudioPlayerDto[] players = null;
            // Players are assigned inside the main-thread closure; if that never happens, the
            // fallback below returns an empty array.
            MainThread.Run(() =>
            {
                var world = GameManager.Instance?.World;
                int ordinal = 0;
                // The ordinal advances only for non-null clients, in list order, so with prefix
                // "Guest" the third listed player becomes "Guest 3" in anonymous mode.
                players = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.List
                    .Where(c => c != null)
                    .Select(c => {
                        // IP is always excluded and no custom variables are requested for the
                        // public surface.
                        var p = SnapshotPlayer(c, world, locationPrivacy, false);
                        return new XuiStudioPlayerDto {
                            Name = StudioDisplayName(p.Name, namePrivacy, anonymousNamePrefix, ++ordinal),
                            Level = p.Level,
                            GameStage = p.GameStage,
                            ZombieKills = p.ZombieKills,
                            PlayerKills = p.PlayerKills,
                            Deaths = p.Deaths,
                            Health = p.Health,
                            MaxHealth = p.MaxHealth,
                            IsAdmin = p.IsAdmin,
                            Ping = includePing ? (int?)p.Ping : null,
                            PingBand = includePing ? StudioPingBand(p.Ping) : "hidden",
                            LocationCode = p.LocationLabel,
                            Status = "online"
                        };
                    }).ToArray();
            });
            return players ?? Array.Empty<XuiStudioPlayerDto>();
        }

        private static string NormalizeStudioLocationPrivacy(string value)
        {
            value = (value ?? "").Trim().ToLowerInvariant();
            // Example: " Biome " becomes "biome"; null or any unknown value falls back to
            // "hidden".
            return value == "biome" || value == "quadrant" ? value : "hidden";
        }

        private static string NormalizeStudioNamePrivacy(string value)
        {
            value = (value ?? "").Trim().ToLowerInvariant();
            // Unknown or empty values fall back to "display", which publishes the trimmed name
            // unchanged.
            return value == "initials" || value == "anonymous" ? value : "display";
        }

        private static string StudioDisplayName(string value, string privacy, string anonymousNamePrefix, int ordinal)
        {
            value = (value ?? "").Trim();
            if (privacy == "anonymous")
            {
                // The prefix is trimmed but not checked, so a null prefix with ordinal 2 yields "
                // 2".
                return (anonymousNamePrefix ?? "").Trim() + " " + ordinal.ToString();
            }
            if (privacy == "initials")
            {
                // Example: "john_doe-smith jr" splits into john, doe, smith and jr; the first
                // three give "JDS". An empty name gives an empty string.
                return string.Concat(value.Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
                    .Take(3)
                    .Where(w => w.Length > 0)
                    .Select(w => char.ToUpperInvariant(w[0])));
            }
            return value;
        }

        private static string StudioPingBand(int ping)
        {
            // Negative means unknown; 80 is good, 81 to 160 is fair, and 161 or more is high.
            if (ping < 0) return "unknown";
            if (ping <= 80) return "good";
            if (ping <= 160) return "fair";
            return "high";
        }

        private static string StudioLocationLabel(EntityPlayer player, World world, string privacy)
        {
            if (privacy == "biome")
            {
                var v = player.position;
                // The position is truncated to integer block coordinates, and a missing world or
                // biome yields an empty label.
                return world?.GetBiome((int)v.x, (int)v.z)?.m_sBiomeName ?? "";
            }
            if (privacy == "quadrant")
            {
                var v = player.position;
                // A 512-wide square around the origin reports "central"; outside it, x=300 and
                // z=-10 give "south_east".
                if (Math.Abs(v.x) < 256 && Math.Abs(v.z) < 256) return "central";
                return (v.z >= 0 ? "north" : "south") + "_" + (v.x >= 0 ? "east" : "west");
            }
            return "";
        }

        private static string ResolveSteam64(ClientInfo c)
        {
            // Only ids starting with 7656 are accepted, and the cross-platform id is preferred
            // over the platform id.
            string pick(string id) => !string.IsNullOrEmpty(id) && id.StartsWith("7656", StringComparison.Ordinal) ? id : null;
            return pick(c.CrossplatformId?.ReadablePlatformUserIdentifier) ?? pick(c.PlatformId?.ReadablePlatformUserIdentifier);
        }

        // Safer region backup: read the file bytes with FileShare.ReadWrite (tolerates the server's open lock)
        // and record the mtime before/after. If the file is rewritten mid-copy, we retry.
        private static bool SafeCopyWithMtimeCheck(string src, string dst, out long size)
        {
            size = 0;
            // At most two attempts are made, with a 500 ms pause after a detected change or an
            // exception; if both fail, the method returns false and size stays 0.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var mtimeBefore = System.IO.File.GetLastWriteTimeUtc(src);
                    byte[] data;
                    using (var fs = new System.IO.FileStream(src, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        // The buffer is sized when the file is opened; if the file shrinks, the
                        // read loop stops early and the resize trims the buffer, while bytes
                        // appended later are not read.
                        data = new byte[fs.Length];
                        int total = 0; int r;
                        while (total < data.Length && (r = fs.Read(data, total, data.Length - total)) > 0) total += r;
                        if (total != data.Length) Array.Resize(ref data, total);
                    }
                    var mtimeAfter = System.IO.File.GetLastWriteTimeUtc(src);
                    if (mtimeBefore != mtimeAfter) { Log.Warning("[CylaLix] Region " + System.IO.Path.GetFileName(src) + " changed during read — retrying"); System.Threading.Thread.Sleep(500); continue; }
                    // The destination is written only after the before and after times match, and
                    // an existing file is overwritten.
                    System.IO.File.WriteAllBytes(dst, data);
                    size = data.Length;
                    return true;
                }
                catch (Exception e) { Log.Warning("[CylaLix] SafeCopy " + System.IO.Path.GetFileName(src) + ": " + e.Message); System.Threading.Thread.Sleep(500); }
            }
            return false;
        }

        // Replace anything that is not [A-Za-z0-9_-] with _. Backup names land on a filesystem path, so reject path traversal and wide Unicode.
        private static string SanitizeBackupName(string name)
        {
            // Null, empty or whitespace-only names become "unnamed".
            if (string.IsNullOrWhiteSpace(name)) return "unnamed";
            // Each run of disallowed characters collapses to one underscore, so "../my save!"
            // becomes "_my_save_".
            var s = System.Text.RegularExpressions.Regex.Replace(name, "[^a-zA-Z0-9_-]+", "_");
            // Truncation happens after replacement, so the 80-character limit applies to the final
            // name.
            if (s.Length > 80) s = s.Substring(0, 80);
            return s;
        }
    }
}
