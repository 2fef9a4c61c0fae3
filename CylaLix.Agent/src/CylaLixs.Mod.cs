/*
 * Keeps server-side player state and admin actions for a game server. Jail holds a jail position
 * and a map from player id to release time. Its state is saved by copy-then-swap writes under one
 * lock and enforced by a 10-second loop that hands its checks to the main thread, and Initialize
 * must run first so the file paths exist. JoinableBanner gathers server settings when armed, then
 * prints one banner with the public address when a trigger log line appears or after a delay,
 * whichever comes first. LandClaimRemoval deletes a claim block after checks, loading its chunk
 * first when needed, and LastSeen answers presence queries from memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
	/// <summary>
	/// Every change builds a copy of _store, persists it, and only then swaps it in, so if writing
	/// throws the live state stays as it was.
	/// </summary>
	public static class Jail
	{
		/// <summary>
		/// Shape of the jail file: JailPos is x, y, z or null, and each player value is a release
		/// time in UTC ticks, with 0 meaning held until released by hand.
		/// </summary>
		public sealed class Store
		{
			[JsonProperty("jailPos")]
			public int[] JailPos { get; set; }

			[JsonProperty("players")]
			public Dictionary<string, long> Players { get; set; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Replaced whole by the mutators rather than edited, except that IsJailed drops expired
		/// entries in place.
		/// </summary>
		private static Store _store = new Store();

		/// <summary>
		/// Guards _store and every read or swap of it; Persist is always called while this is held.
		/// </summary>
		private static readonly object _sync = new object();

		/// <summary>
		/// Set by Initialize; Persist writes here and to _backup.
		/// </summary>
		private static string _primary;

		private static string _backup;

		/// <summary>
		/// Only read by Load and overwritten by ResetPlayerData, never written by Persist.
		/// </summary>
		private static string _legacyBackup;

		/// <summary>
		/// StartTick cancels any earlier source before replacing it, so a second Initialize does
		/// not leave two loops running.
		/// </summary>
		private static CancellationTokenSource _tick;

		/// <summary>
		/// Distance in blocks from the jail point a prisoner may drift before being pulled back: at
		/// 8 blocks away they are teleported, at 5 they are left alone.
		/// </summary>
		private const double WanderRadius = 6.0;

		/// <summary>
		/// Paths must be assigned before Load, since Load and every later save use them; a failure
		/// here is only logged, so the plug-in keeps loading.
		/// </summary>
		public static void Initialize(string modFolder)
		{
			try
			{
				_primary = Path.Combine(modFolder, "jail.json");
				_backup = CylaLixPaths.DataFile(modFolder, "jail.json");
				_legacyBackup = CylaLixPaths.LegacyServerRootFile(modFolder, "jail.json");
				Load();
				StartTick();
			}
			catch (Exception ex)
			{
				Log.Warning("[CylaLix] Jail init failed: " + ex.Message);
			}
		}

		public static void Load()
		{
			lock (_sync)
			{
				// The first candidate that exists and parses to a valid store wins; a malformed
				// one throws, is logged, and the next is tried, and if none qualifies the current
				// store is kept.
				foreach (string item in PlayerStateFiles.ReadCandidates(_primary, _backup, _legacyBackup))
				{
					try
					{
						if (string.IsNullOrEmpty(item) || !File.Exists(item))
						{
							continue;
						}
						Store store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(item));
						if (store != null)
						{
							// A store needs a player map, and a position, if present, must have
							// exactly three numbers.
							if (store.Players == null || (store.JailPos != null && store.JailPos.Length != 3))
							{
								throw new JsonSerializationException("invalid jail store");
							}
							// Rewraps the map so player lookups ignore case however the
							// deserializer built it.
							store.Players = new Dictionary<string, long>(store.Players, StringComparer.OrdinalIgnoreCase);
							_store = store;
							break;
						}
					}
					catch (Exception ex)
					{
						Log.Warning("[CylaLix] Jail load (" + item + "): " + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Writes the live store as it is, which also saves entries that IsJailed removed in place.
		/// </summary>
		public static void Save()
		{
			lock (_sync)
			{
				Persist(_store);
			}
		}

		private static void Persist(Store store)
		{
			PlayerStateFiles.Write(JsonConvert.SerializeObject(store, Formatting.Indented), _primary, _backup, "Jail");
		}

		/// <summary>
		/// Copies the position array and player map so edits to the copy never reach the live
		/// store; callers hold _sync.
		/// </summary>
		private static Store CopyStore() => new Store
		{
			JailPos = (_store.JailPos == null ? null : ((int[])_store.JailPos.Clone())),
			Players = new Dictionary<string, long>(_store.Players, StringComparer.OrdinalIgnoreCase)
		};

		public static string ExportJson()
		{
			lock (_sync)
			{
				return JsonConvert.SerializeObject(_store, Formatting.None);
			}
		}

		/// <summary>
		/// Keeps the jail position but clears every prisoner, writes the emptied store to all three
		/// paths, including the legacy one, then swaps it in.
		/// </summary>
		internal static void ResetPlayerData()
		{
			lock (_sync)
			{
				Store store = CopyStore();
				store.Players.Clear();
				PlayerDataReset.ReplaceStore(JsonConvert.SerializeObject(store), new string[] { _primary, _backup, _legacyBackup });
				_store = store;
			}
		}

		/// <summary>
		/// Merges prisoners from JSON and returns how many entries were added or changed; a parse
		/// failure or null result returns 0 with nothing written.
		/// </summary>
		public static int ImportJson(string json, bool replace)
		{
			Store store;
			try
			{
				store = JsonConvert.DeserializeObject<Store>(json);
			}
			catch (Exception ex)
			{
				Log.Warning("[CylaLix] Jail ImportJson parse: " + ex.Message);
				return 0;
			}
			if (store == null)
			{
				return 0;
			}
			int num = 0;
			lock (_sync)
			{
				Store store2 = CopyStore();
				// A position is taken only when it has three numbers; otherwise the current one
				// stays.
				if (store.JailPos != null && store.JailPos.Length == 3)
				{
					store2.JailPos = store.JailPos;
				}
				// With replace, existing prisoners are dropped first so the import becomes the
				// whole list.
				if (replace)
				{
					store2.Players.Clear();
				}
				if (store.Players != null)
				{
					foreach (KeyValuePair<string, long> player in store.Players)
					{
						if (!string.IsNullOrEmpty(player.Key))
						{
							long value;
							// A new id is added as is, while an existing id changes only when the
							// import makes it indefinite: existing A=500 with imported A=0 sets A
							// to 0 and counts 1, but imported A=900 leaves 500 and counts nothing.
							if (!store2.Players.TryGetValue(player.Key, out value))
							{
								store2.Players[player.Key] = player.Value;
								num++;
							}
							else if (player.Value == 0 && value != 0)
							{
								store2.Players[player.Key] = 0L;
								num++;
							}
						}
					}
				}
				Persist(store2);
				_store = store2;
			}
			return num;
		}

		/// <summary>
		/// Null until a three-number position has been set.
		/// </summary>
		public static Vector3i? JailPos
		{
			get
			{
				lock (_sync)
				{
					if (_store.JailPos == null || _store.JailPos.Length != 3)
					{
						return null;
					}
					return new Vector3i(_store.JailPos[0], _store.JailPos[1], _store.JailPos[2]);
				}
			}
		}

		public static void SetJailPos(int x, int y, int z)
		{
			lock (_sync)
			{
				Store store = CopyStore();
				store.JailPos = new int[3] { x, y, z };
				Persist(store);
				_store = store;
			}
		}

		/// <summary>
		/// Fails without changes when no jail position exists. The entry is saved before the
		/// teleport and the whisper.
		/// </summary>
		public static bool Arrest(ClientInfo ci, int minutes, out string err)
		{
			err = "";
			Vector3i? jailPos = JailPos;
			if (!jailPos.HasValue)
			{
				err = "jail position not set (use 'jailpos <x> <y> <z>' first)";
				return false;
			}
			// A client without a platform id is stored under the empty key.
			string pid = ci.PlatformId?.ReadablePlatformUserIdentifier ?? "";
			long value;
			// Timed sentences store an absolute UTC expiry, so 30 minutes becomes now plus 30
			// minutes in ticks; zero or negative minutes store 0, meaning held until Release.
			if (minutes > 0)
			{
				DateTime? dateTime = DateTime.UtcNow.AddMinutes(minutes);
				value = dateTime.Value.Ticks;
			}
			else
			{
				value = 0L;
			}
			long num = value;
			lock (_sync)
			{
				Store store = CopyStore();
				store.Players[pid] = num;
				Persist(store);
				_store = store;
			}
			TeleportTo(ci, jailPos.Value);
			ChatNative.Whisper(ci, "Jail", (minutes > 0) ? $"Behind bars for {minutes} minute(s). Sit tight, survivor." : "Behind bars until an admin springs you. Sit tight.");
			return true;
		}

		/// <summary>
		/// Returns false without writing when the id is not jailed; the match ignores case.
		/// </summary>
		public static bool Release(string platformId)
		{
			lock (_sync)
			{
				if (!_store.Players.ContainsKey(platformId))
				{
					return false;
				}
				Store store = CopyStore();
				store.Players.Remove(platformId);
				Persist(store);
				_store = store;
				return true;
			}
		}

		/// <summary>
		/// A value of 0 never expires. An expired timed entry is removed from the live map here
		/// without a write, and reaches disk with the next persist.
		/// </summary>
		public static bool IsJailed(string platformId)
		{
			lock (_sync)
			{
				if (!_store.Players.TryGetValue(platformId, out var value))
				{
					return false;
				}
				if (value != 0L && DateTime.UtcNow.Ticks >= value)
				{
					_store.Players.Remove(platformId);
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Sends a jailed player back to the jail point on spawn; skipped while
		/// PrismaCompat.Enabled is set or no position exists.
		/// </summary>
		public static void OnPlayerSpawned(ClientInfo ci)
		{
			if (PrismaCompat.Enabled)
			{
				return;
			}
			Vector3i? jailPos = JailPos;
			if (jailPos.HasValue && (object)ci != null && IsJailed(ci.PlatformId?.ReadablePlatformUserIdentifier ?? ""))
			{
				TeleportTo(ci, jailPos.Value);
			}
		}

		/// <summary>
		/// Runs the game's teleport console command synchronously with the block coordinates; any
		/// failure is swallowed, so callers cannot tell whether the player moved.
		/// </summary>
		private static void TeleportTo(ClientInfo ci, Vector3i p)
		{
			try
			{
				SdtdConsole.Instance.ExecuteSync($"teleportplayer {ci.entityId} {p.x} {p.y} {p.z}", null);
			}
			catch
			{
			}
		}

		private static void StartTick()
		{
			_tick?.Cancel();
			_tick = new CancellationTokenSource();
			CancellationToken ct = _tick.Token;
			// The pool thread only waits; the world work happens in TickOnce on the main thread.
			Task.Run(async delegate
			{
				while (!ct.IsCancellationRequested)
				{
					try
					{
						// Cancelling the token makes the delay throw, which ends the loop.
						await Task.Delay(TimeSpan.FromSeconds(10.0), ct);
					}
					catch
					{
						break;
					}
					try
					{
						MainThread.Run(TickOnce);
					}
					catch
					{
					}
				}
			});
		}

		/// <summary>
		/// Skipped while PrismaCompat.Enabled is set or no position exists; otherwise it releases
		/// expired prisoners and pulls strays back.
		/// </summary>
		private static void TickOnce()
		{
			if (PrismaCompat.Enabled)
			{
				return;
			}
			Vector3i? jailPos = JailPos;
			if (!jailPos.HasValue)
			{
				return;
			}
			List<string> list;
			lock (_sync)
			{
				// Keys are copied under the lock because IsJailed below can remove entries while
				// the list is walked.
				list = new List<string>(_store.Players.Keys);
			}
			foreach (string item in list)
			{
				ClientInfo clientInfo = FindOnline(item);
				// An expired prisoner gets the notice and a save only when online; offline, the
				// entry just leaves memory. Either way the key is gone, so the notice is sent at
				// most once.
				if (!IsJailed(item))
				{
					if ((object)clientInfo != null)
					{
						ChatNative.Whisper(clientInfo, "Jail", "Time served — you're free. Stay out of trouble out there.");
						Save();
					}
					continue;
				}
				if ((object)clientInfo == null)
				{
					continue;
				}
				try
				{
					// Compares the live entity position with the jail point and pulls back anyone
					// beyond WanderRadius; missing entities and errors are skipped.
					if (GameManager.Instance.World.Players.dict.TryGetValue(clientInfo.entityId, out var value) && (UnityEngine.Object)value != (UnityEngine.Object)null)
					{
						UnityEngine.Vector3 vector = new UnityEngine.Vector3(jailPos.Value.x, jailPos.Value.y, jailPos.Value.z);
						if (UnityEngine.Vector3.Distance(value.position, vector) > WanderRadius)
						{
							TeleportTo(clientInfo, jailPos.Value);
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Matches the stored id exactly and case-sensitively against each connected client's
		/// platform id or internal id; returns null when none matches or the lookup throws.
		/// </summary>
		private static ClientInfo FindOnline(string pid)
		{
			try
			{
				return SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.List.FirstOrDefault((ClientInfo c) => c?.PlatformId?.ReadablePlatformUserIdentifier == pid || c?.InternalId?.ReadablePlatformUserIdentifier == pid);
			}
			catch
			{
				return null;
			}
		}
	}
	/// <summary>
	/// Prints the banner at most once per process; _fired is never reset.
	/// </summary>
	public static class JoinableBanner
	{
		/// <summary>
		/// 0 until the banner fires, then 1 for good; set with Interlocked so only one trigger
		/// wins.
		/// </summary>
		private static int _fired;

		/// <summary>
		/// Last address fetched successfully; left unchanged when the lookup fails.
		/// </summary>
		internal static string LastPublicIp;

		private static int _port;

		private static int _maxPlayers;

		private static int _day;

		private static bool _hasPassword;

		private static bool _eac;

		/// <summary>
		/// Reads every setting up front through the Safe helpers, so a missing one gives an empty
		/// or zero value instead of an exception. It then listens to the log and starts an 8-second
		/// fallback timer, and both routes end in Fire.
		/// </summary>
		public static void Arm()
		{
			try
			{
				_name = Safe(() => WorldStatsHelper.PrefString("ServerName"));
				_world = Safe(() => WorldStatsHelper.PrefString("GameWorld"));
				_seed = Safe(() => WorldStatsHelper.PrefString("WorldGenSeed"));
				_port = SafeInt(() => WorldStatsHelper.PrefInt("ServerPort"));
				_maxPlayers = SafeInt(() => WorldStatsHelper.PrefInt("ServerMaxPlayerCount"));
				// Safe returns an empty string on failure, so the length check never sees null.
				_hasPassword = Safe(() => WorldStatsHelper.PrefString("ServerPassword")).Length > 0;
				_eac = SafeBool(() => WorldStatsHelper.PrefBool("EACEnabled"));
				_day = SafeInt(() => GameUtils.WorldTimeToDays(GameManager.Instance.World.worldTime));
				_config = Safe(ResolveConfigPath);
				LogCallbackCompat.Add(OnLog);
				ThreadPool.QueueUserWorkItem(delegate
				{
					try
					{
						Thread.Sleep(8000);
					}
					catch
					{
					}
					Fire();
				});
			}
			catch (Exception ex)
			{
				Log.Warning("[CylaLix] JoinableBanner.Arm: " + ex.Message);
			}
		}

		/// <summary>
		/// Reading _fired here only skips needless work; Fire rechecks it atomically.
		/// </summary>
		private static void OnLog(string formatted, string plain, string trace, LogType type, DateTime ts, long uptime)
		{
			try
			{
				if (_fired == 0 && !string.IsNullOrEmpty(plain) && plain.IndexOf("imposterBlock", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					Fire();
				}
			}
			catch
			{
			}
		}

		private static void Fire()
		{
			// Exchange returns the old value, so only the first caller sees 0 and goes on; the
			// slow network lookup and the printing run on a pool thread.
			if (Interlocked.Exchange(ref _fired, 1) != 0)
			{
				return;
			}
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					// The log trigger is no longer needed once the banner is under way.
					LogCallbackCompat.Remove(OnLog);
				}
				catch
				{
				}
				string text = FetchPublicIp();
				if (text != null)
				{
					LastPublicIp = text;
				}
				// Without an address a placeholder is printed, so the banner still appears.
				Print(text ?? "<your-public-ip>");
			});
		}

		/// <summary>
		/// Falls back to a fixed title for an empty name, "(unknown)" for an empty world and 26900
		/// for a port of zero or less.
		/// </summary>
		private static void Print(string ip)
		{
			try
			{
				string text = (string.IsNullOrEmpty(_name) ? "7 Days to Die Server" : _name);
				string text2 = (string.IsNullOrEmpty(_world) ? "(unknown)" : _world);
				if (!string.IsNullOrEmpty(_seed))
				{
					text2 = text2 + "  (seed: " + _seed + ")";
				}
				string text3 = ((_port > 0) ? _port.ToString() : "26900");
				Log.Out(" ");
				string[] art = _art;
				foreach (string text4 in art)
				{
					Log.Out(text4);
				}
				Log.Out(" ");
				Log.Out("  >> Your 7 Days to Die server is now JOINABLE! <<");
				Log.Out("  ===================================================");
				Log.Out("   Server : " + text);
				Log.Out("   Connect: " + ip + ":" + text3);
				Log.Out("   World  : " + text2);
				Log.Out("   Slots  : " + ((_maxPlayers > 0) ? _maxPlayers.ToString() : "?") + " max   |   Password: " + (_hasPassword ? "Yes" : "No") + "   |   EAC: " + (_eac ? "ON" : "OFF"));
				Log.Out("   Day    : " + _day);
				if (!string.IsNullOrEmpty(_config))
				{
					Log.Out("   Config : " + _config);
				}
				// The tenant and server lines print only when at least one of them is known.
				string text5 = Safe(() => AgentMod.TenantSlugOrNull);
				string text6 = Safe(() => AgentMod.ServerSlugOrNull);
				if (!string.IsNullOrEmpty(text5) || !string.IsNullOrEmpty(text6))
				{
					Log.Out("  ---------------------------------------------------");
					if (!string.IsNullOrEmpty(text5))
					{
						Log.Out("   Tenant : " + text5);
					}
					if (!string.IsNullOrEmpty(text6))
					{
						Log.Out("   RB Srv : " + text6);
					}
				}
				string text7 = Safe(() => AgentMod.RunningVersion);
				if (string.IsNullOrEmpty(text7))
				{
					text7 = "?";
				}
				string text8 = SelfUpdater.LatestVersion;
				string text9 = "   CylaLix v" + text7;
				// Update status is shown only once a latest version is known; otherwise only the
				// running version is printed.
				if (!string.IsNullOrEmpty(text8))
				{
					if (SelfUpdater.UpdateAvailable)
					{
						text9 = text9 + "   |   ** UPDATE AVAILABLE: v" + text8 + " — restart to apply (or download from your panel) **";
					}
					else
					{
						text9 += "   |   up to date";
					}
				}
				Log.Out(text9);
				Log.Out("  ===================================================");
				Log.Out("   Powered by CylaLix - cylalix.example");
				Log.Out(" ");
			}
			catch (Exception ex)
			{
				Log.Warning("[CylaLix] JoinableBanner print: " + ex.Message);
			}
		}

		/// <summary>
		/// Tries the two services in order with 4-second timeouts each and returns the first
		/// trimmed reply that is 7 to 45 characters with a dot after the first character. A reply
		/// without a dot, such as a colon-only address, is rejected, and null means both failed.
		/// </summary>
		private static string FetchPublicIp()
		{
			string[] array = new string[2] { "http://api.ipify.org", "http://icanhazip.com" };
			foreach (string requestUriString in array)
			{
				try
				{
					HttpWebRequest obj = (HttpWebRequest)WebRequest.Create(requestUriString);
					obj.Timeout = 4000;
					obj.ReadWriteTimeout = 4000;
					obj.Method = "GET";
					obj.UserAgent = "CylaLix";
					using WebResponse webResponse = obj.GetResponse();
					using StreamReader streamReader = new StreamReader(webResponse.GetResponseStream());
					string text = streamReader.ReadToEnd()?.Trim();
					if (!string.IsNullOrEmpty(text) && text.Length >= 7 && text.Length <= 45 && text.IndexOf('.') > 0)
					{
						return text;
					}
				}
				catch
				{
				}
			}
			return null;
		}

		/// <summary>
		/// Returns an empty string when no config path resolves, the full path when it can be
		/// built, and otherwise the raw path.
		/// </summary>
		private static string ResolveConfigPath()
		{
			ConfigFileArg.Resolved resolved = ConfigFileArg.Resolve();
			if (string.IsNullOrEmpty(resolved?.Path))
			{
				return "";
			}
			try
			{
				return Path.GetFullPath(resolved.Path);
			}
			catch
			{
				return resolved.Path;
			}
		}

		/// <summary>
		/// Turns both a null result and an exception into an empty string; SafeInt and SafeBool
		/// give 0 and false the same way.
		/// </summary>
		private static string Safe(Func<string> f)
		{
			try
			{
				return f() ?? "";
			}
			catch
			{
				return "";
			}
		}

		private static int SafeInt(Func<int> f)
		{
			try
			{
				return f();
			}
			catch
			{
				return 0;
			}
		}

		private static bool SafeBool(Func<bool> f)
		{
			try
			{
				return f();
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Banner art lines, printed in order between blank lines.
		/// </summary>
		private static readonly string[] _art = new string[6] { "    ____       ____                 ____        __ ", "   / __ \\___  / __/_  ______ ____  / __ )____  / /_", "  / /_/ / _ \\/ /_/ / / / __ `/ _ \\/ __  / __ \\/ __/", " / _, _/  __/ __/ /_/ / /_/ /  __/ /_/ / /_/ / /_  ", "/_/ |_|\\___/_/  \\__,_/\\__, /\\___/_____/\\____/\\__/  ", "                     /____/                        " };

		private static string _name = "";

		private static string _world = "";

		private static string _seed = "";

		private static string _config = "";
	}
	public static class LandClaimRemoval
	{
		/// <summary>
		/// One attempt on the caller's thread; a claim in an unloaded chunk comes back as
		/// claim_chunk_not_loaded, because the cold-claim result is dropped.
		/// </summary>
		public static RemoveLandClaimResponse Remove(RemoveLandClaimRequest request)
		{
			ValueTuple<World, PersistentPlayerData>? coldClaim;
			return TryRemove(request, null, out coldClaim);
		}

		/// <summary>
		/// The first attempt runs on the main thread. Only when it reports an unloaded chunk does
		/// this load the area at the claim and retry from the load callback, passing the world and
		/// owner seen first so that a claim that changed meanwhile is refused.
		/// </summary>
		internal static async Task<RemoveLandClaimResponse> RemoveAsync(RemoveLandClaimRequest request)
		{
			ValueTuple<World, PersistentPlayerData>? coldClaim = null;
			RemoveLandClaimResponse result = new RemoveLandClaimResponse();
			MainThread.Run(delegate
			{
				result = TryRemove(request, null, out coldClaim);
			});
			if (!coldClaim.HasValue)
			{
				return result;
			}
			ChunkObserverLoader.Result obj = await ChunkObserverLoader.LoadAreaAsync(request.X, request.Z, request.X, request.Z, 1, 1, 5, null, delegate
			{
				MainThread.Run(delegate
				{
					ValueTuple<World, PersistentPlayerData>? coldClaim3;
					result = TryRemove(request, coldClaim, out coldClaim3);
				});
			}).ConfigureAwait(continueOnCapturedContext: false);
			// A failed load replaces any earlier result with the loader's error.
			if (!obj.Ok)
			{
				RemoveLandClaimResponse obj2 = new RemoveLandClaimResponse
				{
					Error = obj.Error
				};
				result = obj2;
			}
			return result;
		}

		/// <summary>
		/// Checks run in order, and the first failure returns its error without touching the world:
		/// game data present, an owner at the position, the same claim as before, the
		/// protected-removal rules, a loaded chunk, a real claim block and a buildable change.
		/// </summary>
		private static RemoveLandClaimResponse TryRemove(RemoveLandClaimRequest request, (World, PersistentPlayerData)? expectedClaim, out (World, PersistentPlayerData)? coldClaim)
		{
			coldClaim = null;
			RemoveLandClaimResponse removeLandClaimResponse = new RemoveLandClaimResponse();
			bool outcomeUnknown = false;
			try
			{
				GameManager instance = GameManager.Instance;
				World world = instance?.World;
				PersistentPlayerList persistentPlayerList = instance?.GetPersistentPlayerList();
				// Falls back to the field when the getter yields null.
				if (persistentPlayerList == null)
				{
					persistentPlayerList = instance?.persistentPlayers;
				}
				PersistentPlayerList players = persistentPlayerList;
				if (world == null || players == null)
				{
					removeLandClaimResponse.Error = "world_or_player_data_unavailable";
					return removeLandClaimResponse;
				}
				Vector3i position = new Vector3i(request.X, request.Y, request.Z);
				PersistentPlayerData landProtectionBlockOwner = players.GetLandProtectionBlockOwner(position);
				if (landProtectionBlockOwner == null)
				{
					removeLandClaimResponse.Error = "no_claim_at_position";
					return removeLandClaimResponse;
				}
				if (expectedClaim.HasValue)
				{
					(World, PersistentPlayerData) value = expectedClaim.GetValueOrDefault();
					if (!object.ReferenceEquals(world, value.Item1) || !object.ReferenceEquals(landProtectionBlockOwner, value.Item2))
					{
						removeLandClaimResponse.Error = "claim_changed_while_loading";
						return removeLandClaimResponse;
					}
				}
				// Protected removal needs native chunk expiry off, meaning a negative MaxChunkAge,
				// and an active protection claim covering X and Z.
				if (request.ProtectBase && GamePrefs.GetInt(EnumGamePrefs.MaxChunkAge) >= 0)
				{
					removeLandClaimResponse.Error = "native_chunk_expiry_enabled_disable_MaxChunkAge_before_protected_removal";
					return removeLandClaimResponse;
				}
				if (request.ProtectBase && !ClaimEnforcer.HasProtectedClaim(request.ProtectionClaimId, request.X, request.Z))
				{
					removeLandClaimResponse.Error = "base_protection_not_active";
					return removeLandClaimResponse;
				}
				// Shifting by 4 gives the 16-block chunk index: x 37 gives 2, and x -1 gives -1
				// because the shift rounds down. Only this case fills coldClaim for a retry.
				if (!ChunkObserverLoader.IsChunkReady(position.x >> 4, position.z >> 4))
				{
					coldClaim = (world, landProtectionBlockOwner);
					removeLandClaimResponse.Error = "claim_chunk_not_loaded";
					return removeLandClaimResponse;
				}
				BlockValue block = ((WorldBase)world).GetBlock(position);
				if (PoiProtectionNames.Classify(block.Block?.GetBlockName()) != ProtectedPlacementKind.LandClaim)
				{
					removeLandClaimResponse.Error = "claim_block_mismatch";
					return removeLandClaimResponse;
				}
				BlockChangeInfo blockChangeInfo = V3Compat.MakeBlockChange(0, position, BlockValue.Air, true, false);
				if (blockChangeInfo == null)
				{
					removeLandClaimResponse.Error = "block_change_unavailable";
					return removeLandClaimResponse;
				}
				// From here an exception means the world may already have changed, so the response
				// is flagged as outcome unknown rather than a plain failure.
				outcomeUnknown = true;
				ClaimWorldProtection.RunAdminEdit(delegate
				{
					// Each step is checked: the block must read back as air, the owner record must
					// be gone, and player data is saved last; any mismatch throws into the catch.
					instance.SetBlocksRPC(new List<BlockChangeInfo> { blockChangeInfo }, null);
					if (!((WorldBase)world).GetBlock(position).Equals(BlockValue.Air))
					{
						throw new InvalidOperationException("claim_block_removal_not_verified");
					}
					if (players.GetLandProtectionBlockOwner(position) != null)
					{
						players.RemoveLandProtectionBlock(position);
					}
					if (players.GetLandProtectionBlockOwner(position) != null)
					{
						throw new InvalidOperationException("claim_owner_removal_not_verified");
					}
					V3Compat.SavePersistentPlayerDataChecked();
				});
				removeLandClaimResponse.Ok = true;
			}
			catch (Exception ex)
			{
				removeLandClaimResponse.Error = ex.Message;
				removeLandClaimResponse.OutcomeUnknown = outcomeUnknown;
				Log.Warning("[CylaLix] land-claim removal not confirmed: " + ex);
			}
			return removeLandClaimResponse;
		}
	}
	/// <summary>
	/// Memory only, so it answers just for players seen since the process started.
	/// </summary>
	public static class LastSeen
	{
		private sealed class Entry
		{
			public bool Online;

			public DateTime AtUtc;

			public string Name = "";
		}

		private static readonly object _lock = new object();

		private static readonly Dictionary<string, Entry> _byPid = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Creates the entry if needed, keeps the old name when the new one is empty, and stamps
		/// the current UTC time; MarkOffline does the same with Online set to false.
		/// </summary>
		public static void MarkOnline(string pid, string name)
		{
			if (string.IsNullOrEmpty(pid))
			{
				return;
			}
			lock (_lock)
			{
				if (!_byPid.TryGetValue(pid, out var value))
				{
					value = new Entry();
					_byPid[pid] = value;
				}
				if (!string.IsNullOrEmpty(name))
				{
					value.Name = name;
				}
				value.Online = true;
				value.AtUtc = DateTime.UtcNow;
			}
		}

		public static void MarkOffline(string pid, string name)
		{
			if (string.IsNullOrEmpty(pid))
			{
				return;
			}
			lock (_lock)
			{
				if (!_byPid.TryGetValue(pid, out var value))
				{
					value = new Entry();
					_byPid[pid] = value;
				}
				if (!string.IsNullOrEmpty(name))
				{
					value.Name = name;
				}
				value.Online = false;
				value.AtUtc = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Looks up by id first, then by a case-insensitive exact name, and otherwise takes the
		/// first name containing the query in dictionary order; returns null for a blank query or
		/// no match.
		/// </summary>
		public static string Describe(string query)
		{
			if (string.IsNullOrWhiteSpace(query))
			{
				return null;
			}
			string text = query.Trim();
			Entry entry = null;
			string text2 = "";
			lock (_lock)
			{
				if (_byPid.TryGetValue(text, out Entry value))
				{
					entry = value;
					text2 = value.Name;
				}
				else
				{
					Entry entry2 = null;
					string text3 = "";
					foreach (KeyValuePair<string, Entry> item in _byPid)
					{
						string text4 = item.Value.Name ?? "";
						if (string.Equals(text4, text, StringComparison.OrdinalIgnoreCase))
						{
							entry = item.Value;
							text2 = text4;
							break;
						}
						if (entry2 == null && text4.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
						{
							entry2 = item.Value;
							text3 = text4;
						}
					}
					if (entry == null && entry2 != null)
					{
						entry = entry2;
						text2 = text3;
					}
				}
			}
			if (entry == null)
			{
				return null;
			}
			// Falls back to the trimmed query when the stored name is empty.
			string text5 = (string.IsNullOrEmpty(text2) ? text : text2);
			// Online players get no elapsed time, since AtUtc then holds when they came online.
			if (entry.Online)
			{
				return AgentMessages.T("agent.seen_online", new Dictionary<string, object> { ["name"] = text5 });
			}
			TimeSpan timeSpan = DateTime.UtcNow - entry.AtUtc;
			return AgentMessages.T("agent.seen_last", new Dictionary<string, object>
			{
				["name"] = text5,
				["ago"] = HumanAgo(timeSpan)
			});
		}

		/// <summary>
		/// Negative spans clamp to zero, and the units grow with the span: 45 s gives 45s, 90 min
		/// gives 1h 30m, exactly 2 h gives 2h, and 26 h gives 1d 2h.
		/// </summary>
		private static string HumanAgo(TimeSpan t)
		{
			if (t.TotalSeconds < 0.0)
			{
				t = TimeSpan.Zero;
			}
			if (t.TotalMinutes < 1.0)
			{
				return ((int)t.TotalSeconds) + "s";
			}
			if (t.TotalHours < 1.0)
			{
				return ((int)t.TotalMinutes) + "m";
			}
			if (t.TotalDays < 1.0)
			{
				int num = (int)t.TotalHours;
				int minutes = t.Minutes;
				if (minutes <= 0)
				{
					return num + "h";
				}
				return num + "h " + minutes + "m";
			}
			int num2 = (int)t.TotalDays;
			int hours = t.Hours;
			if (hours <= 0)
			{
				return num2 + "d";
			}
			return num2 + "d " + hours + "h";
		}
	}
	/// <summary>
	/// Only inspects the sibling folder and never changes it.
	/// </summary>
	internal static class LegacySorterMigration
	{
		internal const string FolderName = "ZZ_RenteTia_AutoSorter";

		internal static bool ExternalRuntimePresent { get; private set; }

		// Not named Prepare: Harmony's class scan at boot calls a static Prepare on every type with
		// null arguments, which cleared the flag again.
		internal static void PrepareAtBoot(string modFolder, Action<string> log = null)
		{
			// Reset first so each call reflects the disk as it is now; an error leaves it false.
			ExternalRuntimePresent = false;
			try
			{
				AgentInstallPaths agentInstallPaths = AgentInstallPaths.FromModDirectory(modFolder);
				string text = Path.Combine(agentInstallPaths.ModsDirectory, FolderName);
				if (!Directory.Exists(text))
				{
					return;
				}
				// The flag is set only when the runtime DLL is present; a folder without it is
				// reported as data-only.
				if (File.Exists(Path.Combine(text, "AutoSorter.dll")))
				{
					ExternalRuntimePresent = true;
					if (log != null)
					{
						log("External AutoSorter runtime detected. Its complete operator-owned folder was left unchanged and CylaLix's built-in sorter will remain off.");
					}
				}
				else if (log != null)
				{
					log("Data-only AutoSorter sibling detected. Its complete operator-owned folder was left unchanged; CylaLix's guarded fallback runtime will handle the existing definitions.");
				}
			}
			catch (Exception ex)
			{
				if (log != null)
				{
					log("Could not reconcile the external " + FolderName + " folder. Its files were left in place: " + ex.Message);
				}
			}
		}
	}
	internal static class LegacyStorageAdmissionBinding
	{
		/// <summary>
		/// Looks up OpenTileEntityAllowed of any visibility taking int, the given tile entity type
		/// and string. It returns the method only when that method is an instance method, not
		/// abstract, not generic, returns bool and has exactly those parameter types; otherwise it
		/// returns null.
		/// </summary>
		internal static MethodInfo Find(Type manager, Type tileEntity)
		{
			Type[] array = new Type[3]
			{
				typeof(int),
				tileEntity,
				typeof(string)
			};
			MethodInfo method = manager.GetMethod("OpenTileEntityAllowed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, array, null);
			if (!(method != (MethodInfo)null) || method.IsStatic || method.IsAbstract || method.ContainsGenericParameters || method.ReturnType != typeof(bool) || !method.GetParameters().Select((ParameterInfo parameter) => parameter.ParameterType).SequenceEqual(array))
			{
				return null;
			}
			return method;
		}
	}
}
