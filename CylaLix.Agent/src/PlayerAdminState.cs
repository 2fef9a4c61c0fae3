/*
 * Serves admin requests against the running game: reading a player's active buffs, removing one or
 * all of them, and resetting either the whole save or only the player's drone data. Each entry
 * point first resolves the player through PlayerResolve. Any early exit returns the response with
 * Error set, and Ok is set only at the end of a successful path. Both reset paths resolve a save
 * path inside the save directory and require a backup whose length matches the source before they
 * change anything. Buff removal and the drone reset take a fresh snapshot after acting and report
 * what still remains, rather than trusting the calls that did the removing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    internal static class PlayerAdminState
    {
        /// <summary>
        /// Found and Online are set only when the player resolves; otherwise the response carries
        /// only the error.
        /// </summary>
        internal static PlayerBuffsResponse ReadBuffs(string platformId)
        {
            var result = new PlayerBuffsResponse();
            // The player counts as online only when both the returned value and the out player are
            // non-null.
            if (PlayerResolve.Online(platformId, out var player) == null || player == null)
            {
                result.Error = "player not online";
                return result;
            }

            result.Found = true;
            result.Online = true;
            result.Buffs = SnapshotBuffs(player);
            return result;
        }

        internal static PlayerBuffRemoveResponse RemoveBuffs(string platformId, string buffName)
        {
            var result = new PlayerBuffRemoveResponse();
            if (PlayerResolve.Online(platformId, out var player) == null || player == null)
            {
                result.Error = "player not online";
                return result;
            }

            result.Online = true;
            object buffs = null;
            // A getter that throws is treated the same as a missing buff container.
            try { buffs = player.Buffs; } catch { }
            if (buffs == null)
            {
                result.Error = "player buff container unavailable";
                return result;
            }

            // The first public instance RemoveBuff whose first parameter is a string is chosen, so
            // overloads with extra parameters are accepted and their remaining arguments are
            // filled by BuildRemoveArgs.
            var method = buffs.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(mi => mi.Name == "RemoveBuff"
                    && mi.GetParameters().Length >= 1
                    && mi.GetParameters()[0].ParameterType == typeof(string));
            if (method == null)
            {
                result.Error = "RemoveBuff is unavailable on this game build";
                return result;
            }

            // The snapshot is taken before removal so the counts can be compared afterwards.
            var before = SnapshotBuffs(player);
            var requested = (buffName ?? "").Trim();
            // An empty or whitespace name means remove all, which covers every distinct non-empty
            // id currently active. Otherwise only ids equal to the name ignoring case are taken,
            // and the player's own casing is passed on, so a request for "Foo" against an active
            // "foo" removes "foo".
            var names = requested.Length == 0
                ? before.Select(x => x.Id).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                : before.Where(x => string.Equals(x.Id, requested, StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // A named buff that is not active returns before anything is invoked, and
            // RemainingCount reports the unchanged total.
            if (requested.Length > 0 && names.Length == 0)
            {
                result.RemainingCount = before.Length;
                result.Error = "requested buff was not found on the player";
                return result;
            }

            try
            {
                foreach (var name in names)
                    method.Invoke(buffs, BuildRemoveArgs(method, name));
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by RemoveBuff, so the inner message is
                // reported when there is one. Buffs removed before the failure stay removed.
                result.Error = (ex.InnerException ?? ex).Message;
                return result;
            }

            var after = SnapshotBuffs(player);
            // The count comes from the snapshots, not from the invoke calls. For example, 5 active
            // before and 2 after a remove-all gives 3. For a named buff it is the drop in entries
            // with that id, clamped at zero if the count grew.
            result.RemovedCount = requested.Length == 0
                ? Math.Max(0, before.Length - after.Length)
                : Math.Max(0, before.Count(x => string.Equals(x.Id, requested, StringComparison.OrdinalIgnoreCase))
                    - after.Count(x => string.Equals(x.Id, requested, StringComparison.OrdinalIgnoreCase)));
            result.RemainingCount = after.Length;
            // Any matching entries still active make the call fail, even when RemovedCount is
            // positive.
            var residual = requested.Length == 0
                ? after.Length
                : after.Count(x => string.Equals(x.Id, requested, StringComparison.OrdinalIgnoreCase));
            if (residual > 0)
            {
                result.Error = requested.Length == 0
                    ? $"{residual} active buff(s) remain after remove-all"
                    : "requested buff is still active after removal";
                return result;
            }

            result.Ok = true;
            return result;
        }

        /// <summary>
        /// The action is trimmed and lowercased, so " Full " selects the full reset. Confirmation
        /// and a non-blank platform id are checked before the action, so an unconfirmed request
        /// with a bad action reports the confirmation error.
        /// </summary>
        internal static PlayerAdminResetResponse Reset(PlayerAdminResetRequest request)
        {
            var action = (request.Action ?? "").Trim().ToLowerInvariant();
            var result = new PlayerAdminResetResponse { Action = action };
            if (!request.Confirmed)
            {
                result.Error = "explicit confirmation required";
                return result;
            }
            if (string.IsNullOrWhiteSpace(request.PlatformId))
            {
                result.Error = "platformId required";
                return result;
            }

            // An unknown action gets a fresh response carrying only Action and Error.
            return action switch
            {
                "full" => ResetFull(request.PlatformId, result),
                "drone" => ResetDrones(request.PlatformId, result),
                _ => new PlayerAdminResetResponse { Action = action, Error = "action must be full or drone" },
            };
        }

        /// <summary>
        /// Deletes the offline player's save file once a verified backup exists. It refuses while
        /// the player resolves as online and sets PlayerOnline so the caller can tell why.
        /// </summary>
        private static PlayerAdminResetResponse ResetFull(string platformId, PlayerAdminResetResponse response)
        {
            if (PlayerResolve.Online(platformId, out _) != null)
            {
                response.PlayerOnline = true;
                response.Error = "player must be offline before a full reset; disconnect them and retry";
                return response;
            }
            if (!ResetUtil.ResolveOfflineFile(platformId, out var dir, out var stem, out var reason))
            {
                response.Error = reason;
                return response;
            }

            // The stem must produce a .ttp path that stays inside the resolved directory;
            // otherwise nothing is touched.
            if (!TryResolvedPlayerPath(dir, stem, out var path))
            {
                response.Error = "resolved player save path is invalid";
                return response;
            }
            if (!File.Exists(path))
            {
                response.Error = "player save file not found";
                return response;
            }
            // The backup counts only if it exists and has the same non-zero length as the save;
            // without that, nothing is deleted.
            var backup = ResetUtil.BackupTtp(dir, stem);
            response.BackupCreated = IsVerifiedBackup(path, backup);
            if (!response.BackupCreated)
            {
                response.Error = "player save backup failed; save was not changed";
                return response;
            }
            try
            {
                // The companion file is the save path plus ".bak", for example stem.ttp.bak. It is
                // deleted before the save itself.
                var companionBackup = path + ".bak";
                if (File.Exists(companionBackup))
                    File.Delete(companionBackup);
                File.Delete(path);
            }
            catch (Exception ex) { response.Error = "player save delete failed: " + ex.Message; return response; }
            // Existence is checked again, so a delete that returns without removing the file is
            // still reported.
            if (File.Exists(path))
            {
                response.Error = "player save still exists after delete";
                return response;
            }

            response.RemovedCount = 1;
            response.Ok = true;
            return response;
        }

        /// <summary>
        /// Requires the player online and the world loaded, backs up the save, then removes drone
        /// ownership records and despawns live drones. Afterwards it scans both again to report
        /// what remains. A partial result keeps BackupCreated true so the caller knows a restore
        /// point exists.
        /// </summary>
        private static PlayerAdminResetResponse ResetDrones(string platformId, PlayerAdminResetResponse response)
        {
            var client = PlayerResolve.Online(platformId, out var player);
            if (client == null || player == null)
            {
                response.Error = "player must be online to reset owned drone data";
                return response;
            }
            response.PlayerOnline = true;

            if (GameManager.Instance?.World is not World world)
            {
                response.Error = "world is not ready";
                return response;
            }

            // The client's save file token is preferred for locating the save, and the platform id
            // is the fallback when the token is blank.
            var token = PlayerResolve.SaveFileToken(client);
            if (string.IsNullOrWhiteSpace(token))
                token = platformId;
            if (!ResetUtil.ResolveOfflineFile(token, out var dir, out var stem, out var reason))
            {
                response.Error = "drone reset backup unavailable: " + reason;
                return response;
            }
            if (!TryResolvedPlayerPath(dir, stem, out var resolvedPath))
            {
                response.Error = "drone reset backup unavailable: resolved player save path is invalid";
                return response;
            }
            var backup = ResetUtil.BackupTtp(dir, stem);
            response.BackupCreated = IsVerifiedBackup(resolvedPath, backup);
            if (!response.BackupCreated)
            {
                response.Error = "drone reset backup failed; no drone data was changed";
                return response;
            }

            try
            {
                var operationFailures = 0;
                var removedEntityIds = new HashSet<int>();
                var droneOwnedRecords = new List<OwnedEntityData>();
                // First pass: collect ownership records whose class name contains "drone". A class
                // lookup that throws leaves the name empty, so that record is skipped.
                var owned = player.ownedEntities;
                if (owned != null)
                {
                    foreach (var data in owned)
                    {
                        if (data == null) continue;
                        var className = "";
                        try { className = EntityClass.GetEntityClassName(V3Compat.GetOwnedEntityClassId(data)); }
                        catch { }
                        if (IsDroneClass(className))
                            droneOwnedRecords.Add(data);
                    }
                }

                // Only recorded drones whose entity currently exists are queued for despawn, and
                // ids of zero or below are skipped.
                foreach (var data in droneOwnedRecords)
                {
                    var ownedEntityId = V3Compat.GetOwnedEntityId(data);
                    if (ownedEntityId <= 0) continue;
                    try
                    {
                        if (world.GetEntity(ownedEntityId) != null)
                            removedEntityIds.Add(ownedEntityId);
                    }
                    catch { }
                }

                var liveEntities = world.Entities?.list;
                if (liveEntities != null)
                {
                    // Live drones whose belongsPlayerId matches the player are queued too, which
                    // catches drones missing from the ownership records. The HashSet keeps an
                    // entity found both ways from being queued twice.
                    foreach (var entity in liveEntities.ToList())
                    {
                        try
                        {
                            if (entity == null) continue;
                            var className = "";
                            try { className = EntityClass.GetEntityClassName(entity.entityClass); }
                            catch { }
                            if (!IsDroneClass(className) || entity.belongsPlayerId != player.entityId) continue;
                            removedEntityIds.Add(entity.entityId);
                        }
                        catch { operationFailures++; }
                    }
                }

                // Ownership records are removed before entities are despawned. Each failure is
                // counted rather than stopping the reset.
                foreach (var data in droneOwnedRecords)
                {
                    try { player.RemoveOwnedEntity(data); }
                    catch { operationFailures++; }
                }
                foreach (var entityId in removedEntityIds)
                {
                    try
                    {
                        // Existence is checked again because an entity may already have gone since
                        // it was queued.
                        if (world.GetEntity(entityId) != null)
                            world.RemoveEntity(entityId, EnumRemoveEntityReason.Despawned);
                    }
                    catch { operationFailures++; }
                }

                // State is synced before it is read back for verification.
                ResetUtil.Sync(client, player);
                var remainingOwned = 0;
                foreach (var data in player.ownedEntities ?? new List<OwnedEntityData>())
                {
                    if (data == null) continue;
                    var className = "";
                    try { className = EntityClass.GetEntityClassName(V3Compat.GetOwnedEntityClassId(data)); }
                    catch { }
                    if (IsDroneClass(className))
                        remainingOwned++;
                }
                var remainingEntities = new HashSet<int>();
                // An exception while checking counts the entity as remaining, so an unreadable
                // state is never reported as removed.
                foreach (var entityId in removedEntityIds)
                {
                    try
                    {
                        if (world.GetEntity(entityId) != null)
                            remainingEntities.Add(entityId);
                    }
                    catch { remainingEntities.Add(entityId); }
                }
                // The live list is read and scanned again, so a drone the first scan missed also
                // counts as remaining. A failure on one entity adds its id, or -1 when the entity
                // itself is null.
                liveEntities = world.Entities?.list;
                if (liveEntities != null)
                {
                    foreach (var entity in liveEntities.ToList())
                    {
                        try
                        {
                            if (entity == null) continue;
                            var className = "";
                            try { className = EntityClass.GetEntityClassName(entity.entityClass); }
                            catch { }
                            if (IsDroneClass(className) && entity.belongsPlayerId == player.entityId)
                                remainingEntities.Add(entity.entityId);
                        }
                        catch { remainingEntities.Add(entity?.entityId ?? -1); }
                    }
                }

                // Example: 3 drone records with 1 left gives RemovedCount 2.
                // LiveEntityRemovedCount counts only queued ids that are now gone, so a drone
                // first seen on the second scan raises the error but not the removed count.
                response.RemovedCount = Math.Max(0, droneOwnedRecords.Count - remainingOwned);
                response.LiveEntityRemovedCount = Math.Max(0, removedEntityIds.Count - removedEntityIds.Count(remainingEntities.Contains));
                // Any failed operation, remaining record or live drone marks the reset as partial,
                // and Ok stays false.
                if (operationFailures > 0 || remainingOwned > 0 || remainingEntities.Count > 0)
                {
                    response.Error = $"drone reset partially completed; {operationFailures} removal operation(s) failed, "
                        + $"{remainingOwned} owned drone record(s) and {remainingEntities.Count} live drone(s) remain; "
                        + "a verified backup is available";
                    return response;
                }
                response.Ok = true;
            }
            catch (Exception ex) { response.Error = ex.Message; }
            return response;
        }

        /// <summary>
        /// Each property is read in its own try, so one failing getter blanks only that field, and
        /// entries without a name are dropped. Positive durations round up to whole seconds (2.1
        /// becomes 3). Zero or negative durations leave SecondsLeft null. An unavailable list
        /// yields an empty array.
        /// </summary>
        private static PlayerBuffEntry[] SnapshotBuffs(EntityPlayer player)
        {
            var list = new List<PlayerBuffEntry>();
            List<BuffValue> active = null;
            try { active = player.Buffs?.ActiveBuffs; } catch { }
            if (active == null) return list.ToArray();
            foreach (var value in active)
            {
                if (value == null) continue;
                var id = "";
                var label = "";
                int? seconds = null;
                try { id = value.BuffName ?? ""; } catch { }
                try { label = value.BuffClass?.LocalizedName ?? ""; } catch { }
                try
                {
                    var duration = value.DurationInSeconds;
                    if (duration > 0)
                        seconds = (int)Math.Ceiling(duration);
                }
                catch { }
                if (id.Length > 0)
                    list.Add(new PlayerBuffEntry { Id = id, Label = label, SecondsLeft = seconds });
            }
            return list.ToArray();
        }

        /// <summary>
        /// The first argument is the buff name. Each later parameter takes its declared default if
        /// it has one, otherwise the zero value of a value type or null; for example,
        /// RemoveBuff(string, bool) receives (name, false).
        /// </summary>
        private static object[] BuildRemoveArgs(MethodInfo method, string buffName)
        {
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            args[0] = buffName;
            for (var i = 1; i < parameters.Length; i++)
                args[i] = parameters[i].HasDefaultValue
                    ? parameters[i].DefaultValue
                    : parameters[i].ParameterType.IsValueType
                        ? Activator.CreateInstance(parameters[i].ParameterType)
                        : null;
            return args;
        }

        /// <summary>
        /// A case-insensitive substring test, so any class name containing "drone" matches; blank
        /// names never match.
        /// </summary>
        private static bool IsDroneClass(string className)
            => !string.IsNullOrWhiteSpace(className)
                && className.IndexOf("drone", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Accepts dir/stem.ttp only when the stem is a bare file name and the full path stays
        /// under the full directory. Any exception returns false with an empty path.
        /// </summary>
        private static bool TryResolvedPlayerPath(string dir, string stem, out string path)
        {
            path = "";
            try
            {
                if (string.IsNullOrWhiteSpace(dir)
                    || string.IsNullOrWhiteSpace(stem)
                    || !string.Equals(stem, Path.GetFileName(stem), StringComparison.Ordinal)
                    || stem == "."
                    || stem == ".."
                    || stem.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0)
                    return false;

                // The root ends in exactly one separator, so a sibling such as "Saves2" cannot
                // pass as being inside "Saves". The comparison ignores case.
                var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                var candidate = Path.GetFullPath(Path.Combine(dir, stem + ".ttp"));
                if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return false;
                path = candidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only existence and length are compared, not content, and an empty source is never
        /// counted as verified.
        /// </summary>
        private static bool IsVerifiedBackup(string source, string backup)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(backup)
                    || !File.Exists(source)
                    || !File.Exists(backup))
                    return false;
                var sourceLength = new FileInfo(source).Length;
                return sourceLength > 0 && new FileInfo(backup).Length == sourceLength;
            }
            catch
            {
                return false;
            }
        }
    }
}
