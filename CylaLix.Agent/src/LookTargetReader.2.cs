/*
 * Answers a request about what an online player is looking at by casting a ray from the head along
 * the view direction, with its length capped between 1 and 10. Entities lying close to the ray are
 * gathered first. The ray is then stepped in 0.2 increments: at each step the nearest entity wins
 * if it is no farther than the step, otherwise the first non-air block is reported. A block report
 * includes its names, damage-based durability, tile entity type and claim relation. Failures come
 * back as Error text on the response rather than as exceptions.
 */
using System;
using System.Reflection;
using UnityEngine;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>Bounded ray snapshot of what a player looks at, with best-effort localized identifiers.</summary>
    public static class LookTargetReader
    {
        public static InspectLookTargetResponse Inspect(InspectLookTargetRequest request)
        {
            InspectLookTargetResponse response = new InspectLookTargetResponse();
            try
            {
                ClientInfo ci = PlayerResolve.Online(request.PlatformId, out EntityPlayer player);
                if (ci == null || player == null) { response.Error = "player must be online"; return response; }
                response.PlayerOnline = true;
                World world = GameManager.Instance?.World;
                if (world == null) { response.Error = "world not loaded"; return response; }

                Vector3 origin = player.getHeadPosition();
                // Euler(pitch, yaw, 0) applied to forward gives the view direction, and roll is
                // ignored.
                Vector3 direction = Quaternion.Euler(player.rotation.x, player.rotation.y, 0F) * Vector3.forward;
                direction.Normalize();
                // Example: a MaxDistance of 0 or below uses 8, 15 is capped to 10, and 0.5 is
                // raised to 1.
                float maxDistance = Math.Max(1F, Math.Min(10F, request.MaxDistance <= 0 ? 8F : request.MaxDistance));
                // Find the nearest entity close to the ray; it wins over any block farther along.
                Entity bestEntity = null;
                // Starts past the ray's end, so any accepted entity, which lies at most
                // maxDistance along, replaces it.
                float bestEntityDistance = maxDistance + 1F;
                // An exception during the entity scan keeps whatever was found so far and moves on
                // to the block pass.
                try
                {
                    foreach (Entity candidate in world.Entities.list)
                    {
                        if (candidate == null || candidate.entityId == player.entityId) continue;
                        Vector3 offset = candidate.GetPosition() - origin;
                        float along = Vector3.Dot(offset, direction);
                        // along is the entity's projection onto the ray. Entities behind the head,
                        // within 0.2 of it, or past the range are skipped.
                        if (along <= 0.2F || along > maxDistance) continue;
                        // This is the perpendicular distance from the ray to the entity's
                        // position. An entity 3 ahead and 0.5 to the side passes; one 0.7 to the
                        // side does not.
                        if ((offset - direction * along).magnitude > 0.65F) continue;
                        if (along < bestEntityDistance)
                        {
                            bestEntity = candidate;
                            bestEntityDistance = along;
                        }
                    }
                }
                catch { }

                // Steps run 0.25, 0.45, 0.65 and so on; with range 8 the last point sampled is
                // near 7.85.
                for (float distance = 0.25F; distance <= maxDistance; distance += 0.2F)
                {
                    // The entity is returned at the first step that reaches its distance, so a
                    // block hit earlier wins. Example: an entity at 3.1 is reported at step 3.25
                    // unless a non-air block was found at 3.05 or before.
                    if (bestEntity != null && bestEntityDistance <= distance)
                    {
                        response.Found = true;
                        response.Kind = bestEntity is EntityPlayer ? "player" : "entity";
                        // Other players are reported only as generic survivors. Other entities get
                        // their names by reflection, with fallbacks.
                        response.InternalName = bestEntity is EntityPlayer ? "player" : ReadString(bestEntity, "EntityName", "entity");
                        response.DisplayName = bestEntity is EntityPlayer ? "another survivor" : ReadString(bestEntity, "LocalizedEntityName", response.InternalName);
                        response.Description = bestEntity is EntityPlayer
                            ? "A nearby survivor. Identity and private survivor details are intentionally hidden."
                            : "A live world entity.";
                        response.Distance = bestEntityDistance;
                        return response;
                    }

                    Vector3 point = origin + direction * distance;
                    // Floor rather than a cast keeps negative coordinates in the right block: -0.3
                    // maps to block -1, not 0.
                    Vector3i block = new Vector3i((int)Math.Floor(point.x), (int)Math.Floor(point.y), (int)Math.Floor(point.z));
                    BlockValue blockValue = world.GetBlock(block);
                    if (blockValue.isair) continue;
                    Block definition = blockValue.Block;
                    string internalName = definition?.GetBlockName() ?? "unknown block";
                    response.Found = true;
                    response.Kind = "block";
                    response.InternalName = internalName;
                    response.DisplayName = ReadString(definition, "GetLocalizedBlockName", internalName);
                    response.Description = "A live server block" + (blockValue.damage > 0 ? " with damage" : "") + ".";
                    response.Distance = distance;
                    int maxDamage = definition?.MaxDamage ?? 0;
                    // Example: MaxDamage 500 and damage 125 give round(100 * 375 / 500) = 75,
                    // clamped to 0..100. A value of -1 means the block has no positive MaxDamage.
                    response.DurabilityPercent = maxDamage > 0
                        ? Math.Max(0, Math.Min(100, (int)Math.Round(100D * (maxDamage - blockValue.damage) / maxDamage)))
                        : -1;
                    try
                    {
                        object tileEntity = world.GetTileEntity(block);
                        response.TileEntityType = tileEntity?.GetType().Name ?? "";
                    }
                    catch { }
                    response.ClaimRelation = MarketCratePolicy.GetClaimRelation(block, ci.PlatformId, ci.InternalId);
                    return response;
                }

                response.Error = "no object found under crosshair";
                return response;
            }
            catch (Exception ex) { response.Error = "inspection failed: " + ex.Message; return response; }
        }

        /// <summary>
        /// Tries a parameterless method named member, then a property, then a field, public or not.
        /// A null or blank result, or any exception, returns the fallback.
        /// </summary>
        private static string ReadString(object source, string member, string fallback)
        {
            if (source == null) return fallback;
            try
            {
                Type type = source.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                object value = type.GetMethod(member, flags, null, Type.EmptyTypes, null)?.Invoke(source, null);
                if (value == null) value = type.GetProperty(member, flags)?.GetValue(source, null) ?? type.GetField(member, flags)?.GetValue(source);
                return string.IsNullOrWhiteSpace(value?.ToString()) ? fallback : value.ToString();
            }
            catch { return fallback; }
        }
    }
}
