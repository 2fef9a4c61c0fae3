/*
 * Samples the game clock at most once per in-game minute and reports an observation status to the
 * client. Each new minute's day, blood-moon flag and survivor delegate go to a shared
 * BloodmoonRewardTracker, which may return a checkpoint to capture. RecordKill ticks first so the
 * tracker has seen the current minute before the kill is counted. A world change, an unready
 * world, a disabled frequency or any exception resets the tracker.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using CylaLix.Protocol;

/// <summary>Capture one natural nightfall using the game's identity/time/clients/kills.</summary>
internal static class NativeBloodmoonRewards {
	static readonly BloodmoonRewardTracker Tracker = new();
	static World _world;
	/// <summary>
	/// -1 means no minute has been seen yet, so the first tick is always processed.
	/// </summary>
	static long _lastMinute = -1;

	internal static void Reset(AgentClient client = null) {
		Tracker.Reset(); _world = null; _lastMinute = -1;
		client?.ObserveBloodmoon(new BloodmoonObservationStatus());
	}

	internal static void Tick(AgentClient client) {
		try {
			var world = GameManager.Instance?.World;
			// A cleared status is sent only if a world was being tracked before.
			if (client is null || !WorldStatsHelper.WorldReady || world is null) {
				if (_world is not null) client?.ObserveBloodmoon(new BloodmoonObservationStatus());
				Reset();
				return;
			}
			// A different world instance starts the tracker over.
			if (!ReferenceEquals(_world, world)) { Reset(); _world = world; }
			var clock = GameUtils.WorldTimeToElements(world.worldTime);
			// Minutes are counted from the clock's first element times 1440; for example 7, 22, 5
			// gives 10080 + 1320 + 5 = 11405.
			long gameMinute = clock.Item1 * 1440L + clock.Item2 * 60 + clock.Item3;
			if (_lastMinute == gameMinute) return;
			_lastMinute = gameMinute;

			if (WorldStatsHelper.PrefInt("BloodMoonFrequency") <= 0) { Tracker.Reset(); client.ObserveBloodmoon(new BloodmoonObservationStatus { State = "disabled", ObservedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }); return; }
			string epoch = NativeWorldEpoch.Read(world);
			int nightDay = GameStats.GetInt(EnumGameStats.DayCount);
			var hours = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength));
			bool active = GameUtils.IsBloodMoonTime(world.worldTime, hours, GameStats.GetInt(EnumGameStats.BloodMoonDay));
			// A null epoch is reported as world_identity_unavailable and is still passed to the
			// tracker.
			client.ObserveBloodmoon(new BloodmoonObservationStatus { State = epoch is null ? "world_identity_unavailable" : "observing", WorldEpoch = epoch, GameMinute = gameMinute, NightDay = nightDay, Active = active, ObservedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
			// Survivors is passed as a delegate, so the client list is only built when the tracker
			// calls it.
			var checkpoint = Tracker.Observe(epoch, client.BloodmoonBootId, gameMinute, nightDay, active, hours.Item2, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), () => Survivors(world));
			if (checkpoint is not null) client.CaptureBloodmoon(checkpoint);
		} catch { Tracker.Reset(); client?.ObserveBloodmoon(new BloodmoonObservationStatus { State = "capture_failed", ObservedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }); }
	}

	internal static void RecordKill(AgentClient client, string platformId, string name) {
		Tick(client);
		Tracker.RecordKill(platformId, name);
	}

	static BloodmoonSurvivor[] Survivors(World world) {
		// Lists connected clients whose entity is an EntityPlayer in this world; returns null when
		// there is no client list or more than 256 such players.
		var clients = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
		if (clients is null) return null;
		var result = new List<BloodmoonSurvivor>();
		foreach (var info in clients) {
			if (info?.entityId is null || world.GetEntity(info.entityId) is not EntityPlayer) continue;
			result.Add(new BloodmoonSurvivor { PlatformId = info.PlatformId?.ReadablePlatformUserIdentifier ?? "", Name = info.playerName ?? "" });
			if (result.Count > 256) return null;
		}
		return result.ToArray();
	}
}
