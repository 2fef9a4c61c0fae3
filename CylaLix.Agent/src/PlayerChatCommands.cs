/*
 * Parses chat messages that start with a slash and answers a fixed set of player commands with
 * whispers sent under one sender name. TryHandle returns true when it consumed the message and
 * false for anything else. Replies come from message keys resolved by AgentMessages.T with named
 * variables. The bed and bag commands pass TeleportPolicy, record the current position with
 * ReturnPoints.Push and then run the console command teleportplayer; back reads that record with
 * ReturnPoints.Pop. Most handlers catch exceptions, log a warning and whisper an error key
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LogLibrary;
using UnityEngine;

namespace CylaLix.Agent
{
    public static class PlayerChatCommands
    {
        private const string Sender = "CylaLix";

        /// <summary>
        /// Turns name/value tuples into the variable map AgentMessages.T takes; a repeated key
        /// keeps its last value because the indexer overwrites.
        /// </summary>
        private static Dictionary<string, object> V(params (string key, object value)[] pairs)
        {
            var d = new Dictionary<string, object>();
            foreach ((string k, object v) in pairs) d[k] = v;
            return d;
        }

        /// <summary>
        /// Every reply goes through this as a private whisper, never to global chat.
        /// </summary>
        private static void Pm(ClientInfo client, string key, params (string, object)[] vars)
        {
            ChatNative.Whisper(client, Sender, AgentMessages.T(key, V(vars)));
        }

        public static bool TryHandle(ClientInfo client, string msg)
        {
            // Returning false here leaves non-command or null input to the caller.
            if (client == null || string.IsNullOrEmpty(msg) || msg[0] != '/') return false;

            int sp = msg.IndexOf(' ');
            // The command is the text between the slash and the first space, lowercased, with the
            // rest trimmed as args; "/Seen Bob Smith" gives cmd "seen" and args "Bob Smith", and
            // "/STATS" gives "stats" with empty args.
            string cmd = (sp < 0 ? msg.Substring(1) : msg.Substring(1, sp - 1)).ToLowerInvariant();
            string args = sp < 0 ? "" : msg.Substring(sp + 1).Trim();

            // A null configured command falls back to "/loctrack", and leading slashes are
            // stripped so "/x" and "x" both match; "loctrack" is always accepted as well. This
            // check runs before the switch, so a configured name such as "stats" would shadow the
            // stats command.
            string configured = (LocTrackConfig.ChatCommand ?? "/loctrack").TrimStart('/').ToLowerInvariant();
            if (cmd == configured || cmd == "loctrack")
            {
                // The enabled switch is checked before permission, so a disabled command reports
                // that even to players without access.
                if (!LocTrackConfig.ChatCommandEnabled)
                {
                    Pm(client, "agent.command_switched_off");
                    return true;
                }
                if (!HasPerm(client, LocTrackConfig.PermLevel))
                {
                    Pm(client, "agent.command_no_access");
                    return true;
                }
                Nearby(client);
                return true;
            }

            // Several cases are aliases that share one handler.
            switch (cmd)
            {
                case "stats":
                case "day7":
                    Stats(client);
                    return true;
                case "players":
                case "who":
                    Players(client);
                    return true;
                case "time":
                    TimeCmd(client);
                    return true;
                case "back":
                case "return":
                case "rt":
                    Return(client);
                    return true;
                case "nearby":
                    // Same gates and order as the configured location command above.
                    if (!LocTrackConfig.ChatCommandEnabled) Pm(client, "agent.command_switched_off");
                    else if (!HasPerm(client, LocTrackConfig.PermLevel)) Pm(client, "agent.command_no_access");
                    else Nearby(client);
                    return true;
                case "seen":
                case "lastseen":
                    Seen(client, args);
                    return true;
                case "bed":
                    GoTo(client, BedrollPos(client), "agent.bed_success", "agent.bed_missing");
                    return true;
                case "bag":
                    GoTo(client, BackpackPos(client), "agent.bag_success", "agent.bag_missing");
                    return true;
                default:
                    // Unknown commands are not consumed.
                    return false;
            }
        }

        /// <summary>
        /// A zero or negative level opens the command to everyone. Otherwise the player passes when
        /// their permission level is numerically at or below the required one, so with a
        /// requirement of 1000 a level-0 user passes and a level-2000 user does not. A failed
        /// lookup denies.
        /// </summary>
        private static bool HasPerm(ClientInfo client, int permLevel)
        {
            if (permLevel <= 0) return true;
            try
            {
                return GameManager.Instance.adminTools.Users
                    .GetUserPermissionLevel(client) <= permLevel;
            }
            catch
            {
                return false;
            }
        }

        private static void Nearby(ClientInfo client)
        {
            try
            {
                World world = GameManager.Instance?.World;
                // A player whose entity is not in the world gets the no-position reply instead of
                // a list.
                EntityPlayer me = world?.GetEntity(client.entityId) as EntityPlayer;
                if (me == null)
                {
                    Pm(client, "agent.nearby_no_position");
                    return;
                }

                Vector3 mp = me.GetPosition();
                int dist = LocTrackConfig.NearDistance;
                // An empty configured colour falls back to a fixed default, which wraps the reply
                // as "[colour]...[-]".
                string color = string.IsNullOrEmpty(LocTrackConfig.ResponseColor)
                    ? "4DA6FF" : LocTrackConfig.ResponseColor;
                var found = new List<string>();

                foreach (KeyValuePair<int, EntityPlayer> kv in world.Players.dict)
                {
                    EntityPlayer ep = kv.Value;
                    // Skips empty slots and the caller themself.
                    if (ep == null || ep.entityId == client.entityId) continue;

                    Vector3 p = ep.GetPosition();
                    float dx = p.x - mp.x;
                    float dz = p.z - mp.z;
                    // Distance is horizontal only (x and z), so height differences are ignored; dx
                    // 30 and dz 40 give 50 m. The limit is inclusive.
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d > dist) continue;

                    ClientInfo ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients
                        ?.ForEntityId(ep.entityId);
                    // Prefers the entity name, then the connected client's name, then "?".
                    found.Add((ep.EntityName ?? ci?.playerName ?? "?") + " (" + Mathf.RoundToInt(d) + "m)");
                }

                if (found.Count == 0)
                    ChatNative.Whisper(client, Sender, "[" + color + "]" + AgentMessages.T("agent.nearby_empty", V(("distance", dist))) + "[-]");
                else
                    ChatNative.Whisper(client, Sender, "[" + color + "]" + AgentMessages.T("agent.nearby_list", V(("distance", dist), ("players", string.Join(", ", found)))) + "[-]");
            }
            catch (Exception e)
            {
                Log.Warning("[CylaLix] /nearby: " + e.Message);
                Pm(client, "agent.nearby_error");
            }
        }

        private static void Seen(ClientInfo client, string target)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(target))
                {
                    Pm(client, "agent.seen_usage");
                    return;
                }

                // A null result means no record matched the given name.
                string line = LastSeen.Describe(target);
                if (line == null)
                {
                    Pm(client, "agent.seen_not_found", ("name", target));
                    return;
                }
                ChatNative.Whisper(client, Sender, "[00CCFF]" + line + "[-]");
            }
            catch (Exception e)
            {
                Log.Warning("[CylaLix] /seen: " + e.Message);
                Pm(client, "agent.seen_error");
            }
        }

        private static void Stats(ClientInfo client)
        {
            try
            {
                (int day, int hour, int min) = GameUtils.WorldTimeToElements(GameManager.Instance.World.worldTime);
                int players = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.Count;

                // FPS is estimated from a single frame's delta, so dt 0.02 gives 50; a zero delta
                // reports 0 rather than dividing by zero.
                float dt = Time.deltaTime;
                int fps = dt > 0f ? Mathf.RoundToInt(1f / dt) : 0;

                string blood;
                if (SandboxHelper.BloodMoonsDisabled)
                {
                    blood = "[999999]" + AgentMessages.T("agent.stats_blood_disabled") + "[-]";
                }
                else
                {
                    int bloodDay = GameStats.GetInt(EnumGameStats.BloodMoonDay);
                    // With the blood moon on day 14 and today day 10 this gives 4. Zero or less,
                    // including a day already past, shows the "tonight" text.
                    int dueIn = bloodDay - day;
                    if (dueIn <= 0)
                    {
                        blood = "[FF4444]" + AgentMessages.T("agent.stats_blood_tonight") + "[-]";
                    }
                    else
                    {
                        blood = "[FFCC00]" + AgentMessages.T("agent.stats_blood_days", V(("count", dueIn), ("day", bloodDay))) + "[-]";
                        // The real-time estimate is appended only when RealTimeToBlood yields a
                        // value.
                        string realIn = RealTimeToBlood();
                        if (realIn != null) blood += " · [00FF88]" + AgentMessages.T("agent.stats_blood_real", V(("time", realIn))) + "[-]";
                    }
                }

                Pm(client, "agent.stats_line",
                    ("day", day), ("clock", Clock(hour, min)),
                    ("players", players), ("fps", fps), ("bloodMoon", blood));
            }
            catch (Exception e)
            {
                Log.Warning("[CylaLix] /stats: " + e.Message);
                Pm(client, "agent.stats_error");
            }
        }

        private static void Players(ClientInfo client)
        {
            try
            {
                var list = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
                int count = list?.Count ?? 0;
                // A missing client list and an empty one get the same reply.
                if (list == null || count == 0)
                {
                    Pm(client, "agent.players_empty");
                    return;
                }

                var sb = new StringBuilder();
                // Null entries appear as "?" so the count and the names stay aligned.
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(list[i]?.playerName ?? "?");
                }

                Pm(client, "agent.players_list", ("count", count), ("players", sb.ToString()));
            }
            catch (Exception e)
            {
                Log.Warning("[CylaLix] /players: " + e.Message);
                Pm(client, "agent.players_error");
            }
        }

        private static void TimeCmd(ClientInfo client)
        {
            try
            {
                (int day, int hour, int min) = GameUtils.WorldTimeToElements(GameManager.Instance.World.worldTime);

                int dayLightLength = GameStats.GetInt(EnumGameStats.DayLightLength);
                (int dusk, int dawn) = GameUtils.CalcDuskDawnHours(dayLightLength);
                // Night covers the hours from dusk through midnight to dawn; with dusk 22 and dawn
                // 4, hours 23 and 3 are night and 12 is day.
                bool night = hour >= dusk || hour < dawn;

                Pm(client, "agent.time_line",
                    ("day", day), ("clock", Clock(hour, min)),
                    ("period", AgentMessages.T(night ? "agent.time_night" : "agent.time_day")));
            }
            catch (Exception e)
            {
                Log.Warning("[CylaLix] /time: " + e.Message);
                Pm(client, "agent.time_error");
            }
        }

        /// <summary>Estimated real-world time until the next blood moon, based on this world's DayNightLength.</summary>
        private static string RealTimeToBlood()
        {
            try
            {
                if (SandboxHelper.BloodMoonsDisabled) return null;

                (int day, int hour, int min) = GameUtils.WorldTimeToElements(GameManager.Instance.World.worldTime);
                int bloodDay = GameStats.GetInt(EnumGameStats.BloodMoonDay);

                (int dusk, _) = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength));

                long daysLeft = bloodDay - day;
                // Counts game minutes from now until dusk on the blood moon day: on day 13 at
                // 18:30 with the blood moon on day 14 and dusk at 22, that is 1440 + 1320 - 1110 =
                // 1650.
                long gameMin = daysLeft * 1440L + dusk * 60 - (hour * 60 + min);
                // Nothing is shown once dusk of that day has been reached.
                if (gameMin <= 0) return null;

                int dayNight = WorldStatsHelper.PrefInt("DayNightLength");
                // A missing or non-positive preference falls back to 60.
                if (dayNight <= 0) dayNight = 60;

                // Scales game minutes as if a 1440-minute game day lasts dayNight real minutes;
                // 1650 with 60 gives 68.75, shown as "1h 8m". Minutes are truncated, not rounded.
                double realMin = gameMin * dayNight / 1440.0;
                int h = (int)(realMin / 60);
                int m = (int)(realMin % 60);
                return h > 0 ? h + "h " + m + "m" : m + "m";
            }
            catch
            {
                return null;
            }
        }

        private static string Clock(int hour, int min)
        {
            // Zero-pads both parts, so 7 and 5 become "07:05".
            return (hour < 10 ? "0" : "") + hour + ":" + (min < 10 ? "0" : "") + min;
        }

        /// <summary>
        /// Any lookup failure is turned into null, which the bed and bag helpers treat as "nothing
        /// recorded".
        /// </summary>
        private static PersistentPlayerData PPData(ClientInfo client)
        {
            try
            {
                return GameManager.Instance?.persistentPlayers?.GetPlayerDataFromEntityID(client.entityId);
            }
            catch
            {
                return null;
            }
        }

        private static Vector3? BedrollPos(ClientInfo client)
        {
            PersistentPlayerData ppd = PPData(client);
            if (ppd == null || !ppd.HasBedrollPos) return null;
            Vector3i b = ppd.BedrollPos;
            // Targets one block above the stored bedroll coordinate.
            return new Vector3(b.x, b.y + 1, b.z);
        }

        private static Vector3? BackpackPos(ClientInfo client)
        {
            List<Vector3i> bps = PPData(client)?.GetDroppedBackpackPositions();
            if (bps == null || bps.Count == 0) return null;
            // Uses the last entry in the dropped-backpack list.
            Vector3i b = bps[bps.Count - 1];
            return new Vector3(b.x, b.y, b.z);
        }

        private static void Return(ClientInfo client)
        {
            // Back skips TeleportPolicy and records no new position, so it is never rate-limited.
            Vector3? dest = ReturnPoints.Pop(client.entityId);
            if (dest == null)
            {
                Pm(client, "agent.return_missing");
                return;
            }

            int x = Mathf.RoundToInt(dest.Value.x);
            int y = Mathf.RoundToInt(dest.Value.y);
            int z = Mathf.RoundToInt(dest.Value.z);

            // The success whisper goes out before the teleport runs; a failing console command is
            // only logged.
            Pm(client, "agent.return_success", ("x", x), ("y", y), ("z", z));

            try
            {
                SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(
                    $"teleportplayer {client.entityId} {x} {y} {z}", null);
            }
            catch (Exception e)
            {
                Log.Warning("[CylaLix] /return: " + e.Message);
            }
        }

        /// <summary>
        /// Errors are swallowed, and nothing is recorded when the player's entity cannot be found.
        /// </summary>
        private static void PushCurrent(ClientInfo client)
        {
            try
            {
                EntityPlayer me = GameManager.Instance?.World?.GetEntity(client.entityId) as EntityPlayer;
                if (me != null) ReturnPoints.Push(client.entityId, me.GetPosition());
            }
            catch
            {
            }
        }

        /// <summary>Check per-player cooldown/daily limit and teleport. Rejections are reported with the remaining wait.</summary>
        private static void GoTo(ClientInfo client, Vector3? pos, string successKey, string noneKey)
        {
            if (pos == null)
            {
                Pm(client, noneKey);
                return;
            }

            // The policy key falls back from platform id to internal id to an "entity:" form, so
            // there is always some key.
            string id = client.PlatformId?.ReadablePlatformUserIdentifier
                     ?? client.InternalId?.ReadablePlatformUserIdentifier
                     ?? "entity:" + client.entityId;

            // A reject code of 0 means the daily limit; any other code means the cooldown. The
            // wait in seconds goes into the message.
            if (!TeleportPolicy.TryConsume(client, id, out int remainSec, out int reject))
            {
                Pm(client, reject == 0 ? "agent.teleport_limit" : "agent.teleport_cooldown", ("wait", remainSec));
                return;
            }

            // The quota is consumed first, then the current spot is saved so back can return to
            // it, and only then does the teleport run.
            PushCurrent(client);

            int x = Mathf.RoundToInt(pos.Value.x);
            int y = Mathf.RoundToInt(pos.Value.y);
            int z = Mathf.RoundToInt(pos.Value.z);
            Pm(client, successKey, ("x", x), ("y", y), ("z", z));

            // The entity id is copied into a local before the console command string is built.
            int entityId = client.entityId;
            try
            {
                SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(
                    $"teleportplayer {entityId} {x} {y} {z}", null);
            }
            catch (Exception e)
            {
                Log.Warning("[CylaLix] bed/bag teleport: " + e.Message);
            }
        }
    }
}
