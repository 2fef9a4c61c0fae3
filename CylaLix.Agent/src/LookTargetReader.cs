/*
 * Works out what an online player is looking at, for an inspect request. It casts a ray from the
 * player's head along their pitch and yaw and first finds the nearest entity lying within 0.65m of
 * the ray. It then steps along the ray in 0.2m increments and reports whichever comes first: that
 * entity or the first non-air block. A block result adds its localized name, a health percentage,
 * any tile entity type and the player's claim relation from MarketCratePolicy. Every failure, from
 * an offline player to an exception, comes back as a response with Error set rather than as a
 * throw.
 */
using System;
using System.Reflection;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    public static class LookTargetReader
    {
        public static InspectLookTargetResponse Inspect(InspectLookTargetRequest request)
        {
            InspectLookTargetResponse response = new InspectLookTargetResponse();
            try
            {
                ClientInfo client = PlayerResolve.Online(request.PlatformId, out EntityPlayer player);
                if (client == null || player == null)
                { response.Error = "player must be online"; return response; }
                response.PlayerOnline = true;
                World world = GameManager.Instance?.World;
                if (world == null) { response.Error = "world not loaded"; return response; }

                Vector3 origin = player.getHeadPosition();
                // Pitch from rotation.x and yaw from rotation.y turn Vector3.forward into the view
                // direction; roll is zero.
                Vector3 direction = (Quaternion.Euler(player.rotation.x, player.rotation.y, 0f) * Vector3.forward).normalized;
                // A missing or non-positive distance becomes 8m, then the range is clamped to
                // 1..10m, so 15 gives 10 and 0.5 gives 1.
                float maxDistance = Math.Max(1f, Math.Min(10f, request.MaxDistance <= 0f ? 8f : request.MaxDistance));
                Entity exactHit = null;
                // Starting past maxDistance marks that no entity has been found yet; any accepted
                // candidate is closer.
                float exactDistance = maxDistance + 1f;
                // An exception while scanning entities is swallowed, and the block march still
                // runs with whatever hit was found so far.
                try
                {
                    foreach (Entity candidate in world.Entities.list)
                    {
                        if (candidate == null || candidate.entityId == player.entityId) continue;
                        Vector3 toCandidate = candidate.GetPosition() - origin;
                        // Projecting the candidate's offset onto the ray gives how far along the
                        // view it lies; anything behind the head, within 0.2m of it, or beyond
                        // range is skipped.
                        float distance = Vector3.Dot(toCandidate, direction);
                        if (distance <= 0.2f || distance > maxDistance) continue;
                        // Perpendicular distance from the ray to the entity's position; 0.65m or
                        // less counts as under the crosshair, and the nearest such entity along
                        // the ray wins.
                        float alignment = (toCandidate - direction * distance).magnitude;
                        if (alignment <= 0.65f && distance < exactDistance) { exactHit = candidate; exactDistance = distance; }
                    }
                }
                catch { }

                // Samples at 0.25, 0.45, 0.65m and on up to maxDistance; at each step an entity
                // hit no farther than that step is reported before the block there is read, so an
                // entity standing in front of a wall wins.
                for (float distance = 0.25f; distance <= maxDistance; distance += 0.2f)
                {
                    if (exactHit != null && exactDistance <= distance)
                    {
                        response.Found = true;
                        // Other players are reported only as "another survivor", with no name.
                        bool playerObject = exactHit is EntityPlayer;
                        response.Kind = playerObject ? "player" : "entity";
                        response.InternalName = playerObject ? "player" : ReadString(exactHit, "EntityName", "entity");
                        response.DisplayName = playerObject ? "another survivor" : ReadString(exactHit, "LocalizedEntityName", response.InternalName);
                        response.Description = playerObject ? "A nearby survivor. Identity and private survivor details are intentionally hidden." : "A live world entity.";
                        response.Distance = exactDistance;
                        return response;
                    }

                    Vector3 point = origin + direction * distance;
                    // Floor rather than a cast so negative coordinates map to the right cell: -0.3
                    // falls in cell -1, not 0.
                    Vector3i cell = new Vector3i((int)Math.Floor(point.x), (int)Math.Floor(point.y), (int)Math.Floor(point.z));
                    BlockValue block = world.GetBlock(cell);
                    // Air cells are stepped through; the first solid cell ends the march.
                    if (block.isair) continue;
                    Block material = block.Block;
                    string builtInName = material?.GetBlockName() ?? "unknown block";
                    response.Found = true;
                    response.Kind = "block";
                    response.InternalName = builtInName;
                    response.DisplayName = ReadString(material, "GetLocalizedBlockName", builtInName);
                    response.Description = "A live server block" + (block.damage > 0 ? " with damage" : "") + ".";
                    response.Distance = distance;
                    // Example: MaxDamage 500 and damage 125 give round(100*375/500)=75; the result
                    // is clamped to 0..100.
                    int blockMaxDamage = material?.MaxDamage ?? 0;
                    // BlockValue.damage is a damage count, not a percentage. Convert to
                    // an integer health percentage, leaving -1 where the block has no
                    // meaningful max damage.
                    if (blockMaxDamage > 0)
                        response.DurabilityPercent = Math.Max(0, Math.Min(100, (int)Math.Round(100.0 * (blockMaxDamage - block.damage) / blockMaxDamage)));
                    else
                        response.DurabilityPercent = -1;
                    // Report the tile entity kind on the block (workstation, storage
                    // crate...), if any.
                    try
                    {
                        TileEntity te = world.GetTileEntity(cell);
                        // Only the tile entity's runtime class name is reported, or an empty
                        // string when the cell has none.
                        response.TileEntityType = te?.GetType().Name ?? "";
                    }
                    catch { /* leave empty - not every block has one */ }
                    // The client's platform and internal ids decide how the player relates to any
                    // land claim at this cell.
                    response.ClaimRelation = MarketCratePolicy.GetClaimRelation(cell, client.PlatformId, client.InternalId);
                    return response;
                }
                // Reached when neither an entity nor a solid block was met within range.
                response.Error = "no object found under crosshair";
                return response;
            }
            catch (Exception ex) { response.Error = "inspection failed: " + ex.Message; return response; }
        }

        private static string ReadString(object source, string member, string fallback)
        {
            if (source == null) return fallback;
            try
            {
                Type type = source.GetType();
                // Tries a parameterless method by that name, then a property, then a field, and
                // takes the first non-null result, so the same helper reads a method such as
                // GetLocalizedBlockName or a member such as EntityName.
                object value = type.GetMethod(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(source, null)
                    ?? type.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(source, null)
                    ?? type.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(source);
                // Null, empty or whitespace text, and any reflection failure, return the fallback.
                return string.IsNullOrWhiteSpace(value?.ToString()) ? fallback : value.ToString();
            }
            catch { return fallback; }
        }
    }
}
