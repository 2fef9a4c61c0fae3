/*
 * Samples the world once per game minute, reports a blood moon observation status to the agent
 * client, and feeds the reward tracker. When the tracker returns a checkpoint, it is passed to the
 * client. Tick is the single driver: it resets state when the world is missing or replaced. It
 * stops tracking when blood moons are turned off, and it resets the tracker after any failure.
 * RecordKill ticks first so kills land in the current minute's state.
 */
using System;
using System.Linq;

namespace CylaLix.Agent
{
    internal static class NativeBloodmoonRewards
    {
        private static readonly BloodmoonRewardTracker Tracker = new BloodmoonRewardTracker();
        private static World _world;
        /// <summary>
        /// Last game minute processed; -1 forces the next Tick to process.
        /// </summary>
        private static long _lastMinute = -1;

        internal static void Reset(AgentClient client = null)
        {
            // Clears tracker, remembered world and minute together, so the next world seen starts
            // fresh.
            Tracker.Reset(); _world = null; _lastMinute = -1;
            client?.ObserveBloodmoon(new CylaLix.Protocol.BloodmoonObservationStatus());
        }

        internal static void Tick(AgentClient client)
        {
            try
            {
                var world = GameManager.Instance?.World;
                if (client == null || !WorldStatsHelper.WorldReady || world == null)
                {
                    // Only reports a cleared status when a world had been tracked, so repeated
                    // idle ticks send nothing; Reset() here gets no client and sends no second
                    // status.
                    if (_world != null) client?.ObserveBloodmoon(new CylaLix.Protocol.BloodmoonObservationStatus());
                    Reset();
                    return;
                }
                // A different World instance means a new or reloaded world, so tracking restarts
                // before it is remembered.
                if (!ReferenceEquals(_world, world))
                {
                    Reset();
                    _world = world;
                }
                var (day, hour, minute) = GameUtils.WorldTimeToElements(world.worldTime);
                // Flattens time to absolute minutes, e.g. day 3, 22:05 gives 3*1440 + 22*60 + 5 =
                // 5645.
                long gameMinute = (long)day * 1440 + (long)hour * 60 + minute;
                // Ticks within the same game minute do nothing.
                if (_lastMinute == gameMinute) return;
                _lastMinute = gameMinute;

                // A frequency of zero or less reports "disabled" and drops tracker state.
                if (WorldStatsHelper.PrefInt("BloodMoonFrequency") <= 0)
                {
                    Tracker.Reset();
                    client.ObserveBloodmoon(new CylaLix.Protocol.BloodmoonObservationStatus { State = "disabled", ObservedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                    return;
                }
                string worldEpoch = NativeWorldEpoch.Read(world);
                int nightDay = GameStats.GetInt(EnumGameStats.BloodMoonDay);
                var dayTimes = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength));
                bool active = GameUtils.IsBloodMoonTime(world.worldTime, dayTimes, nightDay);
                // Status is still reported without a world epoch, labeled
                // "world_identity_unavailable".
                client.ObserveBloodmoon(new CylaLix.Protocol.BloodmoonObservationStatus {
                    State = worldEpoch == null ? "world_identity_unavailable" : "observing", WorldEpoch = worldEpoch, GameMinute = gameMinute,
                    NightDay = nightDay, Active = active, ObservedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
                // Passes the second hour of the dusk/dawn pair and a deferred survivor lister, so
                // the player list is built only when the tracker asks for it.
                var checkpoint = Tracker.Observe(
                    worldEpoch,
                    client.BloodmoonBootId,
                    gameMinute, nightDay, active, dayTimes.Item2,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    () => Survivors(world));
                if (checkpoint != null) client.CaptureBloodmoon(checkpoint);
            }
            catch
            {
                Tracker.Reset();
                client?.ObserveBloodmoon(new CylaLix.Protocol.BloodmoonObservationStatus { State = "capture_failed", ObservedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            }
        }

        /// <summary>
        /// Ticks first so the tracker reflects the current world and minute before the kill is
        /// recorded.
        /// </summary>
        internal static void RecordKill(AgentClient client, string platformId, string name)
        {
            Tick(client);
            Tracker.RecordKill(platformId, name);
        }

        /// <summary>
        /// Lists connected clients whose entity is a player; null comes back when there is no
        /// client list or more than 256 players, e.g. on adding the 257th.
        /// </summary>
        private static CylaLix.Protocol.BloodmoonSurvivor[] Survivors(World world)
        {
            var clients = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
            if (clients == null) return null;
            var result = new System.Collections.Generic.List<CylaLix.Protocol.BloodmoonSurvivor>();
            foreach (var info in clients)
            {
                if (info == null || !(world.GetEntity(info.entityId) is EntityPlayer)) continue;
                result.Add(new CylaLix.Protocol.BloodmoonSurvivor {
                    PlatformId = info.PlatformId?.ReadablePlatformUserIdentifier ?? "",
                    Name = info.playerName ?? ""
                });
                if (result.Count > 256) return null;
            }
            return result.ToArray();
        }
    }
}
