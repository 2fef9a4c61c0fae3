/*
 * Registers a market crate when a player places a block named cntRgMarketCrate, and sends a
 * protocol event with the placer's platform id, name and block position. A background task then
 * tries to lock the crate to the placer and put a label on its sign, and a chat whisper tells the
 * placer that the box was registered. The game world present at placement is kept, and the lock
 * and sign work stops once a different world is active. Any exception in the patch is logged as a
 * warning and not rethrown.
 */
using HarmonyLib;
using System;
using System.Threading.Tasks;

namespace CylaLix.Agent
{
    [HarmonyPatch(typeof(Block), nameof(Block.OnBlockAdded))]
    public static class BazaarCratePlacePatch
    {
        public static void Postfix(Block __instance, Vector3i _blockPos, PlatformUserIdentifierAbs _addedByPlayer)
        {
            try
            {
                string placedBlockName = "";
                // If the name lookup throws, the name stays empty, so the comparison below fails
                // and the patch returns.
                try { placedBlockName = __instance?.GetBlockName() ?? ""; } catch { }
                // The match ignores case, and every other block returns here, so ordinary
                // placements cost only this name lookup.
                if (!string.Equals(placedBlockName, "cntRgMarketCrate", StringComparison.OrdinalIgnoreCase))
                    return;
                if (_addedByPlayer == null)
                    return;
                // This world reference is compared by identity inside the retry loop, so a
                // reloaded or changed world ends the setup.
                World placementWorld = GameManager.Instance?.World;
                if (placementWorld == null)
                    return;

                ClientInfo client = null;
                // The client may stay null, in which case the player name is empty, the label is
                // only the item name, and no whisper is sent.
                try { client = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForUserId(_addedByPlayer); } catch { }

                string platformId = "";
                try { platformId = _addedByPlayer.ReadablePlatformUserIdentifier ?? ""; } catch { }
                // Without a readable platform id, nothing happens: no event, no lock and no sign.
                if (string.IsNullOrEmpty(platformId))
                    return;

                // The event goes out before the lock and sign task starts, so registration does
                // not depend on either of them succeeding.
                AgentMod.RaiseMarketCrateEvent(new CylaLix.Protocol.MarketCrateRegisterEvent
                {
                    PlatformId = platformId,
                    PlayerName = client?.playerName ?? "",
                    X = _blockPos.x,
                    Y = _blockPos.y,
                    Z = _blockPos.z,
                    ClrIdx = 0,
                    Remove = false,
                });

                // Bazaar Box convenience — lock to the placer + descriptive sign, retried
                // a few times while the placement world is still current.
                string who = (client?.playerName ?? "").Trim();
                // The name is cut to 18 characters and the whole label to 40. For example, a
                // 20-character name keeps its first 18, and "'s " plus the item name is then
                // trimmed at 40.
                if (who.Length > 18) who = who.Substring(0, 18);
                // A blank configured item name falls back to the localized message text.
                string itemName = string.IsNullOrWhiteSpace(MarketCratePolicy.ItemName)
                    ? AgentMessages.T("agent.bazaar_item_name") : MarketCratePolicy.ItemName;
                string label = string.IsNullOrEmpty(who) ? itemName : who + "'s " + itemName;
                if (label.Length > 40) label = label.Substring(0, 40);
                // These locals are captured by the background closure.
                var ownerId = _addedByPlayer;
                var p = _blockPos;
                Task.Run(async () => {
                    bool locked = false, signed = false, obsolete = false;
                    // The loop makes at most 12 attempts, 400 ms apart (about 4.8 s). It stops
                    // early once both flags are true or the world has changed. A step that
                    // succeeded is not retried.
                    for (int attempt = 0; attempt < 12 && !obsolete && !(locked && signed); attempt++)
                    {
                        await Task.Delay(400).ConfigureAwait(false);
                        MainThread.Run(() => {
                            // The world is checked before each world-touching call, because it can
                            // change between the delay and the call.
                            if (!ReferenceEquals(GameManager.Instance?.World, placementWorld))
                            {
                                obsolete = true;
                                return;
                            }
                            try { if (!locked) locked = CrateReader.LockToOwner(0, p.x, p.y, p.z, ownerId); } catch { }
                            if (!ReferenceEquals(GameManager.Instance?.World, placementWorld))
                            {
                                obsolete = true;
                                return;
                            }
                            try { if (!signed) signed = CrateReader.SetSignText(0, p.x, p.y, p.z, label, ownerId); } catch { }
                        });
                    }
                    // One summary line is logged with the final flags, whatever the outcome.
                    Log.Out($"[CylaLix] Bazaar Box auto-setup @{p} — locked={locked} signed={signed} obsolete={obsolete} label='{label}'");
                });

                // Confirm the box was registered
                if (client != null)
                {
                    try
                    {
                        // Failures of the whisper are swallowed, because the registration has
                        // already been raised.
                        ChatNative.Whisper(client, "Bazaar",
                            AgentMessages.T("agent.bazaar_crate_placed"));
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] BazaarCratePlacePatch: " + ex.Message);
            }
        }
    }
}
