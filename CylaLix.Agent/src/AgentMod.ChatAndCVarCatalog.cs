/*
 * Handles a player's local slash commands and builds snapshots of player custom-variable names and
 * connected players. DispatchLocalChatImpl first notifies the safety monitor, then drops commands
 * that policy disables, then lets the generic handler try the message. It then tests each built-in
 * command in turn, and each branch returns when done. The custom-variable catalog joins a
 * definition scan, built once under a lock and seeded with loaded mod folders, with live name
 * counts read from each online player's buffs through reflection. The world and connection reads
 * run inside MainThread.Run, and their results are read after it returns.
 */
using HarmonyLib;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        // ───────── chat hook → server ─────────
        static void DispatchLocalChatImpl(ClientInfo client, string msg)
        {
            // The platform identifier keys home points, the teleport budget and economy roles
            // below; it becomes an empty string when the client has no PlatformId.
            var msgFrom = client.PlatformId?.ReadablePlatformUserIdentifier ?? "";

            // The safety monitor is isolated in its own try, so its failure never stops command
            // handling.
            try
            {
                CylaLix.Agent.SafetyMonitor.ChatOrCommand(client);
            }
            catch
            {
            }
            try
            {
            // Runs before any handler, so a disabled command is dropped even when
            // PlayerChatCommands would have handled it.
            if (CommandPolicy.IsLocalDisabled(msg))
                return;

            if (PlayerChatCommands.TryHandle(client, msg))
                return;

            // /tp and /adventure share one teleport budget, consumed before the delay.
            int tpSec0 = AdventureConfig.TpDelaySeconds > 0 ? AdventureConfig.TpDelaySeconds : 5;
            // Only exact, case-insensitive matches count, so "/listcrate foo" is not handled here
            // and falls through to the later branches.
            if (msg.Equals("/listcrate", StringComparison.OrdinalIgnoreCase)
                || msg.Equals("/unlistcrate", StringComparison.OrdinalIgnoreCase))
            {
                var unreg = msg.Equals("/unlistcrate", StringComparison.OrdinalIgnoreCase);
                EntityPlayer p = null;
                // A failed entity lookup is treated the same as a missing player.
                try { p = GameManager.Instance?.World?.GetEntity(client.entityId) as EntityPlayer; } catch { }
                if (p == null)
                {
                    ChatNative.Whisper(client, "Bazaar", AgentMessages.T("agent.bazaar_no_position"));
                    return;
                }
                var basePos = p.GetBlockPosition();
                var near = CrateReader.FindNearbyCrate(0, basePos.x, basePos.y, basePos.z, 2);
                if (near == null)
                {
                    ChatNative.Whisper(client, "Bazaar", AgentMessages.T("agent.bazaar_crate_not_found"));
                    return;
                }
                // The Remove flag tells listing apart from unlisting. A failure to raise the event
                // is swallowed, so the player still gets the whisper below.
                var reg = new MarketCrateRegisterEvent
                {
                    PlatformId = msgFrom,
                    PlayerName = client.playerName ?? "",
                    X = near.Value.x,
                    Y = near.Value.y,
                    Z = near.Value.z,
                    ClrIdx = 0,
                    Remove = unreg,
                };
                try { _client?.RaiseEvent("market_crate_register", reg); } catch { }
                // Only listing locks the crate and retitles its sign; unlisting leaves both as
                // they are.
                if (!unreg)
                {
                    // Ownership tag first, then retitle the sign.
                    var playerNameShort = (client.playerName ?? "").Trim();
                    // Example: a 25-character name is cut to 18, then "'s " and the item label are
                    // appended before the 40-character cap below is applied.
                    if (playerNameShort.Length > 18) playerNameShort = playerNameShort.Substring(0, 18);
                    var itemLabel = string.IsNullOrWhiteSpace(MarketCratePolicy.ItemName)
                        ? AgentMessages.T("agent.bazaar_item_name")
                        : MarketCratePolicy.ItemName;
                    var label = string.IsNullOrEmpty(playerNameShort)
                        ? itemLabel
                        : $"{playerNameShort}'s {itemLabel}";
                    if (label.Length > 40) label = label.Substring(0, 40);
                    // Each call has its own try, so a failed lock does not stop the sign update.
                    try { CrateReader.LockToOwner(0, near.Value.x, near.Value.y, near.Value.z, client.InternalId); } catch { }
                    try { CrateReader.SetSignText(0, near.Value.x, near.Value.y, near.Value.z, label, client.InternalId); } catch { }
                }
                ChatNative.Whisper(client, "Bazaar", AgentMessages.T(unreg ? "agent.bazaar_crate_unlisted" : "agent.bazaar_crate_registered"));
                return;
            }

            // /settp <name> [confirm] — bind a named slot to the player's current position.
            //   - free new name            → save, no extra step
            //   - new name, all slots used → refused
            //   - existing slot name + confirm → overwrite
            //   - existing slot name, no confirm → ask: name the slot to overwrite / pick another
            if (msg.Equals("/settp", StringComparison.OrdinalIgnoreCase)
                || msg.StartsWith("/settp ", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "/settp My Base confirm" gives rest "My Base confirm".
                var rest = msg.Substring("/settp".Length).Trim();
                if (string.IsNullOrEmpty(rest)) { LocalPm(client.entityId, "agent.settp_usage"); return; }
                bool confirm = false;
                int space = rest.LastIndexOf(' ');
                // Only the last word is checked, and space > 0 requires a name before it. "/settp
                // confirm" therefore saves a slot named "confirm", while "/settp my base confirm"
                // sets confirm and leaves the name "my base".
                if (space > 0 && rest.Substring(space + 1).Equals("confirm", StringComparison.OrdinalIgnoreCase))
                {
                    confirm = true;
                    rest = rest.Substring(0, space).Trim();
                }
                // Names are stored in lowercase, and /tp and /deletetp lowercase their input too,
                // so lookups match no matter how the name was typed.
                string name = rest.ToLower();
                if (string.IsNullOrEmpty(name)) { LocalPm(client.entityId, "agent.settp_usage"); return; }
                EntityPlayer p = null;
                try { p = GameManager.Instance?.World?.GetEntity(client.entityId) as EntityPlayer; }
                catch (Exception ex) { Log.Warning($"[CylaLix] /settp lookup failed: {ex.Message}"); }
                if (p == null) { LocalPm(client.entityId, "agent.settp_no_position"); return; }
                var pos = p.GetPosition();
                int cap = HomePoints.GetCapFor(msgFrom);
                var existing = HomePoints.List(msgFrom);
                var existingSlot = existing.Find(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                bool nameExists = existingSlot != null;
                // The cap only blocks new names. Example: with a cap of 3 and 3 slots used,
                // "/settp home confirm" still overwrites an existing "home".
                if (!nameExists && existing.Count >= cap)
                {
                    LocalPm(client.entityId, "agent.settp_slots_full", V(("slots", cap)));
                    return;
                }
                // Without confirm, the player sees the stored coordinates, how to confirm, and how
                // many slots are used, and nothing is saved.
                if (nameExists && !confirm)
                {
                    LocalPm(client.entityId, "agent.settp_exists", V(("name", name), ("x", existingSlot.X), ("y", existingSlot.Y), ("z", existingSlot.Z)));
                    LocalPm(client.entityId, "agent.settp_overwrite_hint", V(("name", name)));
                    LocalPm(client.entityId, "agent.settp_pick_other", V(("used", existing.Count), ("slots", cap)));
                    return;
                }
                // The int casts truncate toward zero, so x = -12.7 is stored as -12.
                HomePoints.Set(msgFrom, name, (int)pos.x, (int)pos.y, (int)pos.z);
                LocalPm(client.entityId, nameExists ? "agent.settp_overwritten" : "agent.settp_saved", V(("name", name), ("x", (int)pos.x), ("y", (int)pos.y), ("z", (int)pos.z)));
                return;
            }

            // /tplist — read-only list of the player's saved slots.
            if (msg.Equals("/tplist", StringComparison.OrdinalIgnoreCase)
                || msg.StartsWith("/tplist ", StringComparison.OrdinalIgnoreCase))
            {
                int cap = HomePoints.GetCapFor(msgFrom);
                var list = HomePoints.List(msgFrom);
                // An empty list reports only the slot cap; otherwise a header, one row per slot
                // and a hint are sent.
                if (list.Count == 0)
                {
                    LocalPm(client.entityId, "agent.tplist_empty", V(("slots", cap)));
                    return;
                }
                LocalPm(client.entityId, "agent.tplist_header", V(("count", list.Count), ("slots", cap)));
                foreach (var h in list)
                    LocalPm(client.entityId, "agent.tplist_row", V(("name", h.Name), ("x", h.X), ("y", h.Y), ("z", h.Z)));
                LocalPm(client.entityId, "agent.tplist_hint");
                return;
            }

            // /deletetp <name> — remove a saved slot.
            if (msg.Equals("/deletetp", StringComparison.OrdinalIgnoreCase)
                || msg.StartsWith("/deletetp ", StringComparison.OrdinalIgnoreCase)
                || msg.Equals("/deltp", StringComparison.OrdinalIgnoreCase)
                || msg.StartsWith("/deltp ", StringComparison.OrdinalIgnoreCase))
            {
                // Picks which prefix to strip; "/deletetp" and "/deltp" are aliases for the same
                // removal.
                var prefix = msg.StartsWith("/deletetp", StringComparison.OrdinalIgnoreCase) ? "/deletetp" : "/deltp";
                var name = msg.Substring(prefix.Length).Trim().ToLower();
                if (string.IsNullOrEmpty(name)) { LocalPm(client.entityId, "agent.deletetp_usage"); return; }
                // Remove reports whether a slot existed, which selects between the deleted and
                // not-found messages.
                bool removed = HomePoints.Remove(msgFrom, name);
                LocalPm(client.entityId, removed ? "agent.deletetp_deleted" : "agent.deletetp_not_found", V(("name", name)));
                return;
            }

            if (msg.Equals("/tp", StringComparison.OrdinalIgnoreCase)
                || msg.StartsWith("/tp ", StringComparison.OrdinalIgnoreCase))
            {
                // "/tp" alone yields an empty name and the usage message. "/tplist" never gets
                // here, because its branch runs earlier and it does not start with "/tp ".
                var name = (msg.Length > 3 ? msg.Substring(3).Trim() : "").ToLower();
                if (string.IsNullOrEmpty(name)) { LocalPm(client.entityId, "agent.tp_usage"); return; }
                var home = HomePoints.Get(msgFrom, name);
                if (home == null) { LocalPm(client.entityId, "agent.tp_not_found", V(("name", name))); return; }
                // The budget is only charged after the slot is found. A returned limit of 0
                // selects the limit message; any other value selects the cooldown message with
                // waitSec.
                if (!TeleportPolicy.TryConsume(client, msgFrom, out int waitSec, out int limit))
                { LocalPm(client.entityId, limit == 0 ? "agent.teleport_limit" : "agent.teleport_cooldown", V(("wait", waitSec))); return; }
                LocalPm(client.entityId, "agent.tp_teleporting", V(("name", home.Name), ("delay", tpSec0)));
                int eid = client.entityId;
                // Plain copies of the target are taken before the asynchronous teleport is
                // started.
                int destX = home.X, destY = home.Y, destZ = home.Z;
                try
                {
                    var cur = GameManager.Instance?.World?.GetEntity(eid) as EntityPlayer;
                    // The current position is pushed as a return point before leaving. A failure
                    // here is ignored, and the teleport still goes ahead.
                    if (cur != null) ReturnPoints.Push(eid, cur.GetPosition());
                }
                catch { }
                // The delay is passed in milliseconds.
                DelayedPlayerTeleport.HomeAsync(client, destX, destY, destZ, tpSec0 * 1000);
                return;
            }

            if (msg.Equals("/adventure", StringComparison.OrdinalIgnoreCase)
                || msg.StartsWith("/adventure ", StringComparison.OrdinalIgnoreCase))
            {
                var args = msg.Substring("/adventure".Length).Trim();
                // Anything other than exactly "confirm" only shows the warning, and the teleport
                // budget is not charged.
                if (!args.Equals("confirm", StringComparison.OrdinalIgnoreCase))
                {
                    LocalPm(client.entityId, "agent.adventure_warning");
                    LocalPm(client.entityId, "agent.adventure_confirm_hint");
                    return;
                }
                if (!TeleportPolicy.TryConsume(client, msgFrom, out int waitSec, out int limit))
                { LocalPm(client.entityId, limit == 0 ? "agent.teleport_limit" : "agent.teleport_cooldown", V(("wait", waitSec))); return; }
                // Starts from the configured box, which is then narrowed to the world extent.
                int xMin = AdventureConfig.XMin, xMax = AdventureConfig.XMax;
                int zMin = AdventureConfig.ZMin, zMax = AdventureConfig.ZMax;
                try
                {
                    var world = GameManager.Instance?.World;
                    if (world != null)
                    {
                        world.GetWorldExtent(out var lo, out var hi);
                        // Example: with an extent of -3000..3000 and a config box of -5000..5000,
                        // the inset is -2936..2936 and the box is clamped to it. A config box of
                        // 4000..5000 gives xMax 2936 <= xMin 4000, so the full inset extent is
                        // used instead.
                        const int border = 64;
                        int borderXMin = lo.x + border;
                        int borderXMax = hi.x - border;
                        int borderZMin = lo.z + border;
                        int borderZMax = hi.z - border;
                        // If the world is too small for the 64-block inset, the configured box is
                        // used unchanged.
                        if (borderXMax > borderXMin && borderZMax > borderZMin)
                        {
                            xMin = Math.Max(xMin, borderXMin);
                            xMax = Math.Min(xMax, borderXMax);
                            zMin = Math.Max(zMin, borderZMin);
                            zMax = Math.Min(zMax, borderZMax);
                            if (xMax <= xMin || zMax <= zMin)
                            {
                                xMin = borderXMin;
                                xMax = borderXMax;
                                zMin = borderZMin;
                                zMax = borderZMax;
                            }
                        }
                    }
                }
                catch { }
                var rng = new System.Random();
                // Random.Next excludes its upper bound, so tx ranges over xMin..xMax-1.
                int tx = rng.Next(xMin, xMax);
                int tz = rng.Next(zMin, zMax);
                int tySec = tpSec0;
                LocalPm(client.entityId, "agent.adventure_launching", V(("delay", tySec)));
                // The callback receives the entity id and the landing x and z, and whispers them
                // to that entity.
                DelayedPlayerTeleport.AdventureAsync(client, tx, tz, tySec * 1000, (eid, landedX, landedZ) =>
                {
                    LocalPm(eid, "agent.adventure_landed", V(("x", landedX), ("z", landedZ)));
                });
                return;
            }

            // The exact match is trimmed, so "/heal " with trailing spaces also counts.
            if (msg.Trim().Equals("/heal", StringComparison.OrdinalIgnoreCase)
                || msg.StartsWith("/heal ", StringComparison.OrdinalIgnoreCase))
            {
                var role = EconomyRoleStore.GetRoleFor(msgFrom);
                // A player with no role, or whose role lacks CanHealSelf, is refused before the
                // cooldown is checked.
                if (role == null || !role.CanHealSelf)
                {
                    LocalPm(client.entityId, "agent.heal_no_access");
                    return;
                }
                var (healOk, healWait) = EconomyRoleStore.CheckHeal(msgFrom);
                if (!healOk)
                {
                    LocalPm(client.entityId, "agent.heal_cooldown", V(("wait", healWait)));
                    return;
                }

                MainThread.Run(() =>
                {
                    try
                    {
                        var p = GameManager.Instance.World.GetEntity(client.entityId) as EntityAlive;
                        if (p == null) return;
                        int maxHp = p.GetMaxHealth();
                        int hp = p.Health;
                        // A HealAmount of zero or less fills to max; otherwise it is capped at the
                        // missing health. Example: max 100, hp 70, HealAmount 50 gives add 30.
                        int add = role.HealAmount <= 0 ? maxHp - hp : Math.Min(role.HealAmount, maxHp - hp);
                        if (add <= 0) return;

                        // If AddHealth throws, the health is set directly to hp + add.
                        try { p.AddHealth(add); }
                        catch
                        {
                            try { p.Health = hp + add; } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[CylaLix] /heal: {ex.Message}");
                    }
                });
                // The cooldown is marked outside the main-thread action, so it is recorded even
                // when the player was already at full health.
                EconomyRoleStore.MarkHealUsed(msgFrom);
                LocalPm(client.entityId, "agent.heal_done", V(("label", role.Label), ("amount", role.HealAmount), ("cooldown", role.HealCooldownSec)));
                return;
            }

            if (msg.Trim().Equals("/repair", StringComparison.OrdinalIgnoreCase)
                || msg.StartsWith("/repair ", StringComparison.OrdinalIgnoreCase))
            {
                var role = EconomyRoleStore.GetRoleFor(msgFrom);
                if (role == null || !role.CanRepairHeld)
                {
                    LocalPm(client.entityId, "agent.repair_no_access");
                    return;
                }
                var (repairOk, repairWait) = EconomyRoleStore.CheckRepair(msgFrom);
                if (!repairOk)
                {
                    LocalPm(client.entityId, "agent.repair_cooldown", V(("wait", repairWait)));
                    return;
                }

                // Set inside the main-thread action and checked after it. Only a true value marks
                // the repair cooldown and sends the done message.
                bool fixedItem = false;
                MainThread.Run(() =>
                {
                    try
                    {
                        var p = GameManager.Instance.World.GetEntity(client.entityId) as EntityPlayer;
                        var iv = p?.inventory?.holdingItemItemValue;
                        if (iv == null || iv.IsEmpty()) return;
                        float max = iv.ItemClass?.MaxUseTimes?.Value ?? 0f;
                        // Items without a positive MaxUseTimes do not wear, so they are left alone
                        // and no cooldown is charged.
                        if (max <= 0f) return;
                        float use = V3Compat.ItemUseTimes(iv);
                        // A use count of zero means the item is undamaged. This still counts as
                        // repaired, so the cooldown is charged.
                        if (use <= 0f)
                        {
                            fixedItem = true;
                            return;
                        }

                        // A RepairPercent of zero or less repairs fully. Example: max 600, use
                        // 450, 25 percent gives subtract min(450, 150) = 150, which leaves 300.
                        float subtract = role.RepairPercent <= 0 ? use : Math.Min(use, (float)(max * role.RepairPercent / 100.0));
                        V3Compat.SetItemUseTimes(iv, Math.Max(0f, use - subtract));
                        fixedItem = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[CylaLix] /repair: {ex.Message}");
                    }
                });
                if (fixedItem)
                {
                    EconomyRoleStore.MarkRepairUsed(msgFrom);
                    LocalPm(client.entityId, "agent.repair_done", V(("label", role.Label), ("percent", role.RepairPercent), ("cooldown", role.RepairCooldownSec)));
                    return;
                }

                // Reached when nothing is held, the item does not wear, or the action threw.
                LocalPm(client.entityId, "agent.repair_need_item");
            }
            }
            catch (Exception ex)
            {
                // Swallow + log so a failing command silences this client's chat, not the whole process.
                Log.Warning("[CylaLix] slash-cmd '" + msg + "' threw: " + ex.GetType().Name + " — " + ex.Message);
                // The stack trace is logged as a separate warning line after the message.
                if (ex.StackTrace != null)
                    Log.Warning("[CylaLix] slash-cmd stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Trims each name and drops those that are empty, longer than 80 characters or contain
        /// control characters. Exact duplicates are removed case-sensitively, and the first 128
        /// that remain are kept. A null input gives an empty array.
        /// </summary>
        static string[] NormalizePublicCVarNames(IEnumerable<string> names)
        {
            return (names ?? Array.Empty<string>())
                .Select(x => (x ?? "").Trim())
                .Where(x => x.Length > 0 && x.Length <= 80 && x.All(c => !char.IsControl(c)))
                .Distinct(StringComparer.Ordinal)
                .Take(128)
                .ToArray();
        }

        /// <summary>
        /// Matches only 72-character names made of two GUID strings of 36 characters each, placed
        /// back to back. The catalog skips such names.
        /// </summary>
        static bool IsMalformedPublicCVarName(string name)
        {
            if (name == null || name.Length != 72) return false;
            return Guid.TryParse(name.Substring(0, 36), out _) &&
                   Guid.TryParse(name.Substring(36, 36), out _);
        }

        static PlayerCVarCatalogResponse SnapshotPlayerCVarCatalog()
        {
            // Fetched before the main-thread action; the first call may scan config files, and
            // later calls reuse the cache.
            var definitions = PlayerCVarDefinitions();
            PlayerCVarCatalogResponse result = null;
            MainThread.Run(() =>
            {
                var world = GameManager.Instance?.World;
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                // Counts how many online players carry each name. Distinct ensures a player counts
                // at most once per name.
                var clients = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.List.Where(c => c != null).ToArray();
                foreach (var client in clients)
                {
                    var p = world?.GetEntity(client.entityId) as EntityPlayer;
                    if (p?.Buffs == null) continue;
                    foreach (var name in EnumeratePlayerCVarNames(p.Buffs).Distinct(StringComparer.Ordinal))
                    {
                        var trimmed = name.Trim();
                        // Applies the same trimming and length and control-character limits as
                        // NormalizePublicCVarNames, and also drops the double-GUID names.
                        if (trimmed.Length == 0 || trimmed.Length > 80 || trimmed.Any(char.IsControl) || IsMalformedPublicCVarName(trimmed))
                            continue;
                        counts[trimmed] = counts.TryGetValue(trimmed, out var n) ? n + 1 : 1;
                    }
                }
                var definitionMap = definitions.Entries.ToDictionary(
                    x => x.Name, x => x.Sources, StringComparer.Ordinal);
                // The union keeps defined names that no online player has, with count 0, and
                // observed names that have no definition, with empty Sources.
                var names = new HashSet<string>(definitionMap.Keys, StringComparer.Ordinal);
                names.UnionWith(counts.Keys);
                // Sorts by player count descending, then by name case-insensitively, then
                // ordinally, so names that differ only in case get a fixed order. At most 4096
                // entries are returned.
                var entries = names
                    .OrderByDescending(x => counts.TryGetValue(x, out var n) ? n : 0)
                    .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x, StringComparer.Ordinal)
                    .Take(4096)
                    .Select(x => new PlayerCVarCatalogEntry
                    {
                        Name = x,
                        PlayerCount = counts.TryGetValue(x, out var n) ? n : 0,
                        Sources = definitionMap.TryGetValue(x, out var src) ? src : Array.Empty<string>(),
                    })
                    .ToArray();
                // DefinitionsAvailable is true only when at least one file was scanned.
                result = new PlayerCVarCatalogResponse
                {
                    OnlinePlayerCount = clients.Length,
                    DefinitionsAvailable = definitions.ScannedFileCount > 0,
                    ScannedFileCount = definitions.ScannedFileCount,
                    SkippedFileCount = definitions.SkippedFileCount,
                    Truncated = definitions.Truncated,
                    Entries = entries,
                };
            });
            // If the main-thread action left no result, an empty response is returned.
            return result ?? new PlayerCVarCatalogResponse();
        }

        /// <summary>
        /// Builds the definition catalog lazily under a lock, so concurrent callers never scan
        /// twice. A failure caches an empty Result, and the scan is not retried.
        /// </summary>
        static PlayerCVarDefinitionCatalog.Result PlayerCVarDefinitions()
        {
            lock (PlayerCVarDefinitionsGate)
            {
                if (_playerCVarDefinitions != null) return _playerCVarDefinitions;
                try
                {
                    var paths = ResolveInstallPaths();
                    // Looks for the game config folder under the server root, the app base
                    // directory and the mod folder, and falls back to ServerRoot/Data/Config.
                    var gameConfigRoot = PlayerCVarDefinitionCatalog.FindGameConfigRoot(
                        new[] { paths.ServerRoot, AppDomain.CurrentDomain.BaseDirectory, _modFolder }) ??
                        Path.Combine(paths.ServerRoot, "Data", "Config");
                    var loadedRoots = SnapshotLoadedModCVarRoots();
                    // With loaded mod roots, the scan covers the game config plus those roots;
                    // otherwise the install-paths overload is used.
                    _playerCVarDefinitions = loadedRoots.Length > 0
                        ? PlayerCVarDefinitionCatalog.Scan(gameConfigRoot, loadedRoots)
                        : PlayerCVarDefinitionCatalog.Scan(paths);
                    Log.Out($"[CylaLix] player CVar definitions: entries={_playerCVarDefinitions.Entries.Length} files={_playerCVarDefinitions.ScannedFileCount} skipped={_playerCVarDefinitions.SkippedFileCount} truncated={_playerCVarDefinitions.Truncated}");
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] player CVar definition catalog: " + ex.Message);
                    _playerCVarDefinitions = new PlayerCVarDefinitionCatalog.Result();
                }
                return _playerCVarDefinitions;
            }
        }

        /// <summary>
        /// Gives each loaded mod two roots: its Config folder tagged "mod:" plus the folder name,
        /// and its Buffs folder. Roots are de-duplicated by full path, ignoring case, and the first
        /// one is kept.
        /// </summary>
        static PlayerCVarDefinitionCatalog.SourceRoot[] SnapshotLoadedModCVarRoots()
        {
            var roots = new List<PlayerCVarDefinitionCatalog.SourceRoot>();
            MainThread.Run(() =>
            {
                foreach (var mod in ModManager.GetLoadedMods())
                {
                    if (mod == null || string.IsNullOrWhiteSpace(mod.Path)) continue;
                    roots.Add(new PlayerCVarDefinitionCatalog.SourceRoot {
                        Source = "mod:" + Path.GetFileName(mod.Path),
                        ConfigRoot = Path.Combine(mod.Path, "Config") });
                    roots.Add(new PlayerCVarDefinitionCatalog.SourceRoot {
                        Source = "buffsSimpleTweaks",
                        ConfigRoot = Path.Combine(mod.Path, "Buffs") });
                }
            });
            return roots
                .GroupBy(x => Path.GetFullPath(x.ConfigRoot), StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .ToArray();
        }

        static IEnumerable<string> EnumeratePlayerCVarNames(EntityBuffs buffs)
        {
            object raw = null;
            // Tries every EnumerateCustomVars overload, fewest parameters first. The first one
            // that returns an enumerable wins; otherwise the CVars field and then the CVars
            // property are tried.
            var methods = buffs.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(x => x.Name == "EnumerateCustomVars")
                .OrderBy(x => x.GetParameters().Length)
                .ToArray();
            foreach (var method in methods)
            {
                try
                {
                    var args = method.GetParameters().Select(parameter =>
                    {
                        // Each argument gets its declared default, or false for bool, or the zero
                        // value for a non-nullable value type, or null otherwise.
                        if (parameter.HasDefaultValue) return parameter.DefaultValue;
                        if (parameter.ParameterType == typeof(bool)) return false;
                        if (parameter.ParameterType.IsValueType && Nullable.GetUnderlyingType(parameter.ParameterType) == null)
                            return Activator.CreateInstance(parameter.ParameterType);
                        return null;
                    }).ToArray();
                    raw = method.Invoke(buffs, args);
                    if (raw is System.Collections.IEnumerable) break;
                }
                catch { raw = null; }
            }
            if (raw == null)
            {
                try { raw = buffs.GetType().GetField("CVars", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(buffs); }
                catch { raw = null; }
            }
            if (raw == null)
            {
                try { raw = buffs.GetType().GetProperty("CVars", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(buffs, null); }
                catch { raw = null; }
            }
            if (!(raw is System.Collections.IEnumerable vars)) yield break;
            foreach (var item in vars)
            {
                if (item == null) continue;
                string key = null;
                // DictionaryEntry keys are taken directly. The Key property lookup also covers
                // KeyValuePair items, and the Key field is tried last.
                if (item is System.Collections.DictionaryEntry entry) key = entry.Key as string;
                try { key = item.GetType().GetProperty("Key")?.GetValue(item, null) as string; } catch { }
                if (key == null)
                {
                    try { key = item.GetType().GetField("Key")?.GetValue(item) as string; } catch { }
                }
                // Keys that are empty or only whitespace are skipped, and the rest are returned
                // trimmed.
                if (!string.IsNullOrWhiteSpace(key)) yield return key.Trim();
            }
        }

        /// <summary>
        /// By default locations are hidden and IPs are included. Null clients are skipped, each
        /// remaining client is snapshotted on the main thread, and an empty array is returned if no
        /// result was set.
        /// </summary>
        static PlayerEntry[] SnapshotPlayers(
            string locationPrivacy = "hidden",
            bool includeIp = true,
            IReadOnlyList<string> customVarNames = null,
            bool exactCustomVarPresence = false)
        {
            PlayerEntry[] result = null;
            MainThread.Run(() =>
            {
                var world = GameManager.Instance?.World;
                result = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.List
                    .Where(c => c != null)
                    .Select(c => SnapshotPlayer(c, world, locationPrivacy, includeIp, customVarNames, exactCustomVarPresence))
                    .ToArray();
            });
            return result ?? Array.Empty<PlayerEntry>();
        }
    }
}
