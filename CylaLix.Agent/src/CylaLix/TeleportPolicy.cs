/*
 * Keeps a per-player list of teleport timestamps in memory and in a JSON file, and decides whether
 * a teleport may go ahead. Initialize must run first, because it sets the file path that Save
 * needs and loads the ledger. Configure sets the volatile limits that TryConsume reads without
 * taking the lock. TryConsume prunes stale entries, checks the cooldown and then the rolling
 * limit, and on success saves a new copy of the store before swapping it in, all under one shared
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CylaLix.Agent;

namespace CylaLix
{
    /// <summary>One persisted teleport ledger enforcing a per-player cooldown and a
    /// rolling 24-hour use limit, with an optional staff bypass.</summary>
    public static class TeleportPolicy
    {
        /// <summary>
        /// Zero or less disables the cooldown; Configure clamps it to 0..86400 seconds.
        /// </summary>
        public static volatile int CooldownSeconds;
        /// <summary>
        /// Zero disables the rolling limit, and TryConsume then reports -1 remaining uses.
        /// </summary>
        public static volatile int Rolling24HourLimit;
        public static volatile bool StaffBypass=true;
        /// <summary>
        /// IsStaff counts any permission level at or below this value as staff, so lower numbers
        /// are more privileged.
        /// </summary>
        public static volatile int StaffPermissionLevel;
        private static readonly object Sync=new object();
        private static string? _path;
        /// <summary>
        /// Each player's list is kept in ascending order, so index 0 is the oldest use and the last
        /// index is the newest; TryConsume relies on this.
        /// </summary>
        private sealed class Store
        {
            [JsonProperty("usesByPlayer")]
            public Dictionary<string,List<DateTime>> UsesByPlayer{get;set;}=new Dictionary<string,List<DateTime>>();
        }
        private static Store _store=new Store();

        /// <summary>
        /// A missing file starts an empty ledger; a read or parse failure is logged and also falls
        /// back to an empty ledger instead of throwing. Loaded entries are pruned right away.
        /// </summary>
        public static void Initialize(string modFolder)
        {
            lock(Sync)
            {
                _path=CylaLixPaths.DataFile(modFolder,"teleport-usage.json");
                try{
                    _store=File.Exists(_path)?ReadStore(File.ReadAllText(_path)):new Store();
                    Prune(_store,DateTime.UtcNow);
                }catch(Exception exception){Log.Warning("[CylaLix] teleport policy load: "+exception.Message);
                    _store=new Store();}
            }
        }

        /// <summary>
        /// Out-of-range values are clamped, not rejected: for example, a cooldown of 100000 becomes
        /// 86400 and -5 becomes 0.
        /// </summary>
        public static void Configure(int cooldownSeconds,int rolling24HourLimit,bool staffBypass,
            int staffPermissionLevel)
        {
            CooldownSeconds=Math.Max(0,Math.Min(86400,cooldownSeconds));
            Rolling24HourLimit=Math.Max(0,Math.Min(10000,rolling24HourLimit));
            StaffBypass=staffBypass;
            StaffPermissionLevel=Math.Max(0,Math.Min(1000,staffPermissionLevel));
        }

        internal static void ResetPlayerData()
        {
            lock(Sync)
            {
                // Passes an empty usesByPlayer document and the ledger path to
                // PlayerDataReset.ReplaceStore, then empties memory under the same lock so
                // TryConsume cannot see stale uses.
                PlayerDataReset.ReplaceStore("{\"usesByPlayer\":{}}",new[]{_path!});
                _store=new Store();
            }
        }

        /// <summary>
        /// Returns true and records the use when allowed. Otherwise it returns false with
        /// retryAfterSeconds set. A remainingUses value of -1 means no rolling limit. An
        /// IOException from Save propagates to the caller.
        /// </summary>
        public static bool TryConsume(ClientInfo client,string? platformId,out int retryAfterSeconds,out int remainingUses)
        {
            retryAfterSeconds=0;remainingUses=Rolling24HourLimit<=0?-1:Rolling24HourLimit;
            // When both limits are off, nothing is recorded at all.
            if(CooldownSeconds<=0&&Rolling24HourLimit<=0)return true;
            if(StaffBypass&&IsStaff(client))return true;
            // After the Steam_ prefix is stripped, a blank platform id falls back to the entity
            // id, so such a player is tracked only per entity.
            var key=Normalize(platformId);if(string.IsNullOrEmpty(key))key="entity:"+client.entityId;
            var now=DateTime.UtcNow;
            lock(Sync)
            {
                Prune(_store,now);
                if(!_store.UsesByPlayer.TryGetValue(key,out var uses))uses=new List<DateTime>();
                if(CooldownSeconds>0&&uses.Count>0)
                {
                    // Example: cooldown 60, last use 10:00:00, now 10:00:20.4 gives 39.6, rounded
                    // up to a 40 second wait.
                    var wait=(int)Math.Ceiling((uses[uses.Count-1].AddSeconds(CooldownSeconds)-now).TotalSeconds);
                    if(wait>0){retryAfterSeconds=wait;remainingUses=Remaining(uses.Count);return false;}
                }
                if(Rolling24HourLimit>0&&uses.Count>=Rolling24HourLimit)
                {
                    // The wait runs until the oldest use leaves the 24-hour window. With uses at
                    // 09:00, 12:00 and 15:00 and a limit of 3, a request at 20:00 waits 46800
                    // seconds. Pruning keeps this value at zero or above, and Max raises zero to
                    // 1.
                    retryAfterSeconds=Math.Max(1,(int)Math.Ceiling((uses[0].AddHours(24)-now).TotalSeconds));
                    remainingUses=0;return false;
                }
                // Copy-on-write: the dictionary and the player's list are copied, so if Save
                // throws, _store still holds the previous uses.
                var candidate=new Store{UsesByPlayer=new Dictionary<string,List<DateTime>>(_store.UsesByPlayer)};
                var updated=new List<DateTime>(uses);
                // BinarySearch returns the bitwise complement of the insertion point when now is
                // absent; inserting there keeps the list sorted.
                var index=updated.BinarySearch(now);
                updated.Insert(index<0?~index:index,now);
                candidate.UsesByPlayer[key]=updated;
                Save(candidate);_store=candidate;
                remainingUses=Remaining(updated.Count);return true;
            }
        }
        private static int Remaining(int used)=>Rolling24HourLimit>0?Math.Max(0,Rolling24HourLimit-used):-1;
        private static bool IsStaff(ClientInfo client)
        {
            // Any failure looking up the level, such as a missing admin tool, counts as non-staff.
            try{return GameManager.Instance.adminTools.Users.GetUserPermissionLevel(client)<=StaffPermissionLevel;}
            catch{return false;}
        }
        private static string Normalize(string? value)
        {
            value=(value??"").Trim();
            // Strips the prefix case-insensitively, so "steam_123" and "123" share one key.
            return value.StartsWith("Steam_",StringComparison.OrdinalIgnoreCase)?value.Substring(6):value;
        }
        private static Store ReadStore(string json)
        {
            var store=new Store();
            // The top-level key is matched case-insensitively. Any entry that is not an array is
            // skipped, and each bad timestamp is dropped on its own, so one bad value does not
            // discard the player's other uses.
            var uses=JObject.Parse(json).GetValue("usesByPlayer",StringComparison.OrdinalIgnoreCase) as JObject;
            if(uses==null)return store;
            var reader=JsonSerializer.Create(new JsonSerializerSettings
                {DateTimeZoneHandling=DateTimeZoneHandling.Utc});
            foreach(var property in uses.Properties())
            {
                if(string.IsNullOrEmpty(property.Name)||!(property.Value is JArray array))
                {
                    Log.Warning("[CylaLix] teleport policy load: invalid usage list for "+property.Name);
                    continue;
                }
                var parsed=new List<DateTime>(array.Count);
                foreach(var token in array)
                {
                    try
                    {
                        if(token.Type!=JTokenType.Date&&token.Type!=JTokenType.String)
                            throw new JsonSerializationException("invalid timestamp");
                        parsed.Add(token.ToObject<DateTime>(reader));
                    }
                    catch(Exception exception)
                    {
                        Log.Warning("[CylaLix] teleport policy load "+property.Name+": "+exception.Message);
                    }
                }
                parsed.Sort();
                store.UsesByPlayer[property.Name]=parsed;
            }
            return store;
        }
        private static void Prune(Store store,DateTime now)
        {
            var cutoff=now.AddHours(-24);
            foreach(var key in store.UsesByPlayer.Keys.ToArray())
            {
                // Removes uses older than 24 hours, and also any more than 5 minutes ahead of now.
                // Players left with no uses are deleted.
                store.UsesByPlayer[key].RemoveAll(x=>x<cutoff||x>now.AddMinutes(5));
                if(store.UsesByPlayer[key].Count==0)store.UsesByPlayer.Remove(key);
            }
        }
        private static void Save(Store store)
        {
            if(string.IsNullOrEmpty(_path))throw new IOException("Teleport usage store is not initialized.");
            // Writes a uniquely named temporary file, flushes it to disk, then replaces or moves
            // it over the ledger. The finally block deletes any leftover temporary file. Failures
            // are logged and rethrown as IOException.
            var temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                var folder=Path.GetDirectoryName(_path);
                if(!string.IsNullOrEmpty(folder))Directory.CreateDirectory(folder);
                var bytes=new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(store,Formatting.Indented));
                using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    stream.Write(bytes,0,bytes.Length);
                    stream.Flush(true);
                }
                if(File.Exists(_path))File.Replace(temp,_path,null);else File.Move(temp,_path);
            }
            catch(Exception exception)
            {
                Log.Warning("[CylaLix] teleport policy save: "+exception.Message);
                throw new IOException("Could not persist teleport usage.",exception);
            }
            finally{if(File.Exists(temp))File.Delete(temp);}
        }
    }
}
