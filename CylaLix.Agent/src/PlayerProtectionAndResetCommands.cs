/*
 * Guards player-versus-player damage and provides admin console commands that edit or reset a
 * player's saved data. PlayerProtectionGuard keeps a mode, a staff permission threshold and a
 * table of new-player leases behind one lock, and Apply replaces all three together. A Harmony
 * prefix on EntityAlive.DamageEntity sends each damage call through BeforeDamage, which can zero
 * the result and skip the game's method. The sdc, wi, rpd and rdd commands find a player either
 * online or through an offline save file using ResetUtil and PlayerResolve. Of these, wi, rpd and
 * rdd will only act when run a second time with a trailing 'confirm'. Online players are edited
 * live or kicked before their offline file is changed, and save writes run inside MainThread.Run,
 * which reports its outcome through captured flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using CylaLix.Protocol;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Channels;
using LogLibrary;
using UnityEngine;
using UnityEngine.Profiling;

namespace CylaLix.Agent;
public static class PlayerProtectionGuard
{
    /// <summary>
    /// Gate guards the lease table, the mode and the threshold. _leases maps a platform id to its
    /// expiry in Unix milliseconds. _mode is one of "off", "observe" or "enforce", and _staff is
    /// the permission threshold that Apply clamps to 0..1000.
    /// </summary>
    static readonly object Gate = new object(); static Dictionary<string, long> _leases = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase); static string _mode = "off"; static int _staff = 100;
    /// <summary>
    /// Drops every lease but keeps the current mode and staff threshold.
    /// </summary>
    internal static void ResetPlayerData() { lock (Gate) _leases.Clear(); }
    public static void Apply(SyncPlayerProtectionRequest request)
    {
        // A null request is treated as an empty one, so the mode falls back to "off". The mode
        // text is trimmed and lowercased, so " Enforce " becomes "enforce", while any other word
        // such as "block" becomes "off".
        request = request ?? new SyncPlayerProtectionRequest(); var mode = (request.NewPlayerMode ?? "off").Trim().ToLowerInvariant(); if (mode != "observe" && mode != "enforce") mode = "off";
        // Out-of-range levels are clamped, so 5000 becomes 1000 and -3 becomes 0. Leases with a
        // blank id or an expiry already past are dropped. Duplicate ids that differ only in case
        // keep the latest expiry, so "abc_1" at 500 and "ABC_1" at 900 give one entry at 900. The
        // new dictionary replaces the old one, so any lease missing from the request is gone.
        lock (Gate) { _mode = mode; _staff = Math.Max(0, Math.Min(1000, request.StaffOverridePermissionLevel)); _leases = (request.Leases ?? Array.Empty<PlayerProtectionLeaseWire>()).Where(x => !string.IsNullOrWhiteSpace(x.PlatformId) && x.ExpiresUnixMs > Now()).GroupBy(x => x.PlatformId, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.Max(y => y.ExpiresUnixMs), StringComparer.OrdinalIgnoreCase); }
    }
    /// <summary>
    /// Returning true lets the game's DamageEntity run, while returning false skips it with result
    /// set to 0. Any exception thrown inside falls back to true, so the damage goes through.
    /// </summary>
    public static bool BeforeDamage(EntityAlive victimAlive, DamageSource source, ref int result)
    {
        try
        {
            // Only players are protected as victims, so damage to any other EntityAlive passes
            // untouched.
            if (!(victimAlive is EntityPlayer victim) || source == null) return true;
            // A negative source entity id is treated as having no attacking entity, so the damage
            // is allowed.
            var world = GameManager.Instance?.World; int attackerId = source.getEntityId(); if (attackerId < 0) return true;
            // Only a player can be a blocked attacker, and damage a player does to themselves
            // always passes.
            if (!(world?.GetEntity(attackerId) is EntityPlayer attacker) || attacker.entityId == victim.entityId) return true;
            ClientInfo attackerInfo = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(attacker.entityId);
            // Both players need a connected ClientInfo, because ids, the staff check and incidents
            // all come from it. If either is missing, the damage is allowed.
            ClientInfo victimInfo = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(victim.entityId); if (attackerInfo == null || victimInfo == null) return true;
            var attackerIds = Ids(attackerInfo); var victimIds = Ids(victimInfo); long now = Now();
            // If either the attacker or the victim stands in a PvE-protected claim, the hit is
            // blocked whatever the mode or leases.
            bool protectedSanctuary = ClaimEnforcer.IsPveProtectedAt(attacker.GetPosition()) || ClaimEnforcer.IsPveProtectedAt(victim.GetPosition());
            // Inside one lock, the code snapshots the mode, prunes expired leases and checks both
            // players. An attacker who holds a lease loses it under every matching id. This
            // happens before the sanctuary check, so even a hit that is then blocked still cancels
            // the attacker's own protection.
            string mode; bool attackerLease; bool victimLease; lock (Gate) { mode = _mode; Prune(now); attackerLease = attackerIds.Any(id => Contains(id, now)); victimLease = victimIds.Any(id => Contains(id, now)); if (attackerLease) foreach (string id in attackerIds) Remove(id); }
            // Incidents are emitted outside the lock.
            if (attackerLease) Emit(attackerInfo, "new_player_protection", mode, "lease_cancelled", "hostile PvP action cancelled protection");
            if (protectedSanctuary)
            {
                Emit(attackerInfo, "pve_sanctuary", "enforce", "blocked", "PvP damage crossed a protected claim boundary");
                // Whisper errors are swallowed here. Without this, the outer catch would return
                // true and let the blocked damage through.
                result = 0; try { ChatNative.Whisper(attackerInfo, "CylaLix", "PvP damage is disabled in this sanctuary."); } catch { }
                return false;
            }
            // With the mode "off", only new-player protection is skipped; the sanctuary rule and
            // the lease cancellation above still apply.
            if (mode == "off") return true;
            // Damage passes if the victim has no lease, or if the attacker meets the staff
            // threshold.
            if (!victimLease || Staff(attackerInfo)) return true;
            // In "observe" mode an incident is recorded with the action "observed", and the damage
            // still passes.
            string action = mode == "enforce" ? "blocked" : "observed"; Emit(attackerInfo, "new_player_protection", mode, action, "PvP damage against protected new player");
            if (mode != "enforce") return true;
            result = 0; try { ChatNative.Whisper(attackerInfo, "CylaLix", "That player is under new-player protection."); } catch { }
            return false;
        }
        catch { return true; }
    }
    /// <summary>
    /// Compares the attacker's admin permission level against the configured threshold, counting
    /// levels at or below it. If the lookup throws, the attacker is treated as not staff, so
    /// protection stays in place.
    /// </summary>
    static bool Staff(ClientInfo ci) { try { return GameManager.Instance.adminTools.Users.GetUserPermissionLevel(ci) <= _staff; } catch { return false; } }
    /// <summary>
    /// Gathers up to three readable identifiers for a client, drops blank ones and removes
    /// duplicates without regard to case.
    /// </summary>
    static string[] Ids(ClientInfo ci) => new[] { ci.PlatformId?.ReadablePlatformUserIdentifier, ci.CrossplatformId?.ReadablePlatformUserIdentifier, ci.InternalId?.ReadablePlatformUserIdentifier }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Returns the first identifier, or an empty string when there is none. It is used for the
    /// incident's PlatformId and its request key.
    /// </summary>
    static string Id(ClientInfo ci) => Ids(ci).FirstOrDefault() ?? "";
    /// <summary>
    /// Returns the text after the last underscore, so "abc_123" gives "123". A value with no
    /// underscore is returned whole.
    /// </summary>
    static string Tail(string value) { int split = value.LastIndexOf('_'); return split < 0 ? value : value.Substring(split + 1); }
    /// <summary>
    /// Two ids match if they are equal ignoring case, or if their tails match. This means "abc_123"
    /// matches "xyz_123", and "123" matches "abc_123".
    /// </summary>
    static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase) || string.Equals(Tail(left), Tail(right), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Scans every entry because matching goes through Same rather than a key lookup. It also
    /// re-checks the expiry against now.
    /// </summary>
    static bool Contains(string id, long now) => _leases.Any(x => x.Value > now && Same(x.Key, id));
    /// <summary>
    /// Copies the matching keys to an array first so the dictionary is not changed while it is
    /// being enumerated. Every key that matches is removed.
    /// </summary>
    static void Remove(string id) { foreach (string key in _leases.Keys.Where(x => Same(x, id)).ToArray()) _leases.Remove(key); }
    /// <summary>
    /// Removes leases whose expiry is at or before now, using the same copy-first pattern as
    /// Remove.
    /// </summary>
    static void Prune(long now) { foreach (string key in _leases.Where(x => x.Value <= now).Select(x => x.Key).ToArray()) _leases.Remove(key); }
    /// <summary>
    /// Gives wall-clock Unix milliseconds, the same unit the lease expiries use.
    /// </summary>
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static void Emit(ClientInfo ci, string kind, string mode, string action, string reason)
    {
        // Now is read once so the key and the timestamp agree. For an id of "abc_1" at ms 42, the
        // key is "fairplay:blocked:abc_1:42".
        long ms = Now(); AgentMod.RaiseSafetyIncident(new SafetyIncidentEvent { RequestKey = $"fairplay:{action}:{Id(ci)}:{ms}", TimestampUnixMs = ms, PlatformId = Id(ci), Name = ci.playerName ?? "", Kind = kind, Mode = mode, Action = action, SampleCount = 1, Signals = new[] { "authoritative_pvp_damage" }, Reason = reason });
    }
}

/// <summary>
/// FairPlay suite — PvE sanctuaries and new-player protection. Only damage dealt by another *player*
/// is affected (zombies still hurt). Attackers whose permission level is at or below
/// StaffOverridePermissionLevel (default 100) bypass new-player protection.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(EntityAlive), "DamageEntity")]
public static class NewPlayerProtectionDamagePatch
{
    /// <summary>
    /// Under Harmony, a prefix that returns false skips the original DamageEntity, and __result
    /// then holds the value BeforeDamage set.
    /// </summary>
    public static bool Prefix(EntityAlive __instance, DamageSource _damageSource, ref int __result) => PlayerProtectionGuard.BeforeDamage(__instance, _damageSource, ref __result);
}

/// <summary>
/// Set or adjust a player's death count.
/// Usage: sdc <player> <count|+N|-N>  (online players are edited live, offline players in their .ttp)
/// </summary>
public class ConsoleCmdSetDeathCount : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("sdc", null, new[] { "sdc", "setdeathcount", "pc-sdc" });
    public override string getDescription() => "CylaLix: set or adjust a player's death count.";
    public override string getHelp() => "sdc <player> <count>\nUse +N or -N to add/subtract; a bare number sets the absolute value.\nWorks on online players (live) and offline players (edits the .ttp).";
    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 2) { SdtdConsole.Instance.Output("usage: sdc <player> <count|+N|-N>"); return; }
        string who = _params[0];
        string arg = _params[1];
        // int.TryParse accepts a leading sign, so the amount keeps it. "+2" and "-2" are applied
        // relative to the current count, while "2" sets the count outright. A lone "+" fails to
        // parse.
        bool relative = arg.Length > 0 && (arg[0] == '+' || arg[0] == '-');
        if (!int.TryParse(arg, out int amount))
        { SdtdConsole.Instance.Output("sdc: '" + arg + "' is not a number (expected count, +N or -N)"); return; }

        // When the player resolves as online, the live entity is edited. In every other case the
        // code falls through to the offline save.
        if (ResetUtil.Resolve(who, out ClientInfo ci, out EntityPlayer player, out _))
        {
            int current = 0;
            // If the live count cannot be read, it is taken as 0.
            try { current = player.Died; } catch { }
            // With 3 deaths, "+2" gives 5, while "-5" gives -2, which is rejected on the next
            // line.
            int target = relative ? current + amount : amount;
            if (target < 0) { SdtdConsole.Instance.Output("sdc: resulting death count is below zero"); return; }
            try { player.Died = target; }
            catch (Exception e) { SdtdConsole.Instance.Output("sdc: " + e.Message); return; }
            // This is reached only after the live write succeeded.
            ResetUtil.Sync(ci, player);
            SdtdConsole.Instance.Output(string.Format("sdc: {0} death count is now {1}.", ci.playerName, target));
            return;
        }

        if (!ResetUtil.ResolveOfflineFile(who, out string dir, out string stem, out string perr))
        { SdtdConsole.Instance.Output("sdc: " + perr); return; }
        if (!ResetUtil.LoadOffline(dir, stem, out PlayerDataFile pdf, out string lerr))
        { SdtdConsole.Instance.Output("sdc: could not load save for " + who + " (" + lerr + ")"); return; }

        int stored = 0;
        // If the stored count cannot be read, it is taken as 0, so a relative change starts from
        // zero.
        try { stored = pdf.deaths; } catch { }
        int tgtOff = relative ? stored + amount : amount;
        if (tgtOff < 0) { SdtdConsole.Instance.Output("sdc: resulting death count is below zero"); return; }

        bool saved = false;
        string serr = "";
        // The saved and serr flags are read right after Run returns, so success is reported only
        // if the closure has set saved by that point.
        MainThread.Run(() =>
        {
            try
            {
                pdf.deaths = tgtOff;
                pdf.Save(dir, stem);
                saved = true;
            }
            catch (Exception e) { serr = e.Message; }
        });
        if (!saved) { SdtdConsole.Instance.Output("sdc: save failed (" + serr + ")"); return; }
        SdtdConsole.Instance.Output(string.Format("sdc: {0} (offline) death count is now {1}.", stem, tgtOff));
    }
}

/// <summary>
/// Wipe a player's belt, bag and/or equipment in the offline save.
/// Usage: wi <player> [bag] [belt] [equipment] [all] [confirm]  (no selector = all)
/// </summary>
public class ConsoleCmdWipeInventory : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("wi", null, new[] { "wi", "wipeinventory", "pc-wi" });
    public override string getDescription() => "CylaLix: wipe a player's inventory containers (DESTRUCTIVE).";
    public override string getHelp() => "wi <player> [bag] [belt] [equipment] [all]   (no selector = all)\nDESTRUCTIVE — re-run with a trailing 'confirm' within 30s to proceed.\nOnline players are kicked so the wipe sticks (the client owns its inventory).\nThe old .ttp is backed up to CylaLixData/resets-backup/ first.";
    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: wi <player> [bag] [belt] [equipment] [all] [confirm]"); return; }
        string who = _params[0];
        var flags = _params.Skip(1).ToList();
        // Only the last argument counts as confirmation. A "confirm" anywhere else is treated as a
        // selector and is rejected as unknown.
        bool confirmed = flags.Count > 0 && flags[flags.Count - 1].Equals("confirm", StringComparison.OrdinalIgnoreCase);
        if (confirmed) flags.RemoveAt(flags.Count - 1);

        bool wantBag = false;
        bool wantBelt = false;
        bool wantEquip = false;
        // Giving no selector means wiping everything.
        bool wantAll = flags.Count == 0;
        foreach (string sel in flags)
        {
            switch (sel.ToLowerInvariant())
            {
                case "bag": wantBag = true; break;
                case "belt":
                case "inventory":
                case "toolbelt": wantBelt = true; break;
                case "equipment":
                case "equip":
                case "armor": wantEquip = true; break;
                case "all": wantAll = true; break;
                default:
                    SdtdConsole.Instance.Output("wi: unknown selector '" + sel + "' (use bag/belt/equipment/all)");
                    return;
            }
        }
        // "all" overrides whatever other selectors were given.
        if (wantAll) wantBag = wantBelt = wantEquip = true;

        // Parts are always built in the order belt, bag, equipment. This way "wi p bag belt" and
        // "wi p belt bag" give the same confirmation key and the same prompt.
        var parts = new List<string>();
        if (wantBelt) parts.Add("belt");
        if (wantBag) parts.Add("bag");
        if (wantEquip) parts.Add("equipment");
        string what = string.Join("+", parts);

        // The confirmation key is made of the player name plus the parts, so changing the
        // selectors between the two runs needs a fresh confirmation.
        if (!ResetUtil.CheckConfirm(_senderInfo, "wi", new[] { who }.Concat(parts).ToList(), confirmed))
        { SdtdConsole.Instance.Output("wi: this will WIPE " + what + " for " + who + ". The old save is backed up first. " + string.Format("Re-run as 'wi {0} {1} confirm' within {2}s to proceed.", who, string.Join(" ", parts), 30)); return; }

        // Starts as the typed name and is replaced by the save-file token when the player is
        // online.
        string token = who;
        var ci = PlayerResolve.Online(who, out EntityPlayer live);
        if (ci != null)
        {
            string stem0 = PlayerResolve.SaveFileToken(ci);
            if (!string.IsNullOrEmpty(stem0)) token = stem0;
            SdtdConsole.Instance.Output("wi: " + ci.playerName + " is online — kicking to apply the wipe.");
            // Double quotes in the message are swapped for single quotes so they cannot end the
            // quoted kick reason early.
            string reason = AgentMessages.T("agent.inventory_reset_kick", null);
            // If the kick fails, the error is ignored and the offline wipe still goes ahead.
            try { SdtdConsole.Instance.ExecuteSync(string.Format("kick {0} \"{1}\"", ci.entityId, reason.Replace("\"", "'")), null); } catch { }
        }

        if (!ResetUtil.ResolveOfflineFile(token, out string dir, out string stem, out string perr))
        { SdtdConsole.Instance.Output("wi: " + perr); return; }
        // The backup is taken before the file is loaded or written. Its result is not checked
        // here.
        ResetUtil.BackupTtp(dir, stem);
        if (!ResetUtil.LoadOffline(dir, stem, out PlayerDataFile pdf, out string lerr))
        { SdtdConsole.Instance.Output("wi: could not load save for " + who + " (" + lerr + ")"); return; }

        bool ok = false;
        string serr = "";
        MainThread.Run(() =>
        {
            try
            {
                // All selected containers are wiped first, and then a single save is made. An
                // exception from any wipe skips the save and leaves ok false.
                if (wantBelt) WipeStacks(V3Compat.PdfStacks(pdf, "belt"));
                if (wantBag) WipeStacks(V3Compat.PdfStacks(pdf, "bag"));
                if (wantEquip) WipeEquipment(V3Compat.PdfEquipment(pdf));
                V3Compat.SavePlayerData(pdf, dir, stem);
                ok = true;
            }
            catch (Exception e) { serr = e.Message; }
        });
        if (!ok) { SdtdConsole.Instance.Output("wi: wipe failed (" + serr + ")"); return; }
        SdtdConsole.Instance.Output("wi: wiped " + what + " for " + stem + ". Clean slate, survivor.");
    }

    internal static void WipeStacks(ref ItemStack[] arr)
    {
        if (arr == null) return;
        for (int i = 0; i < arr.Length; i++) arr[i] = V3Compat.EmptyStack();
    }

    /// <summary>
    /// Replaces every slot with an empty stack and keeps the array length. A null array is left
    /// alone.
    /// </summary>
    internal static void WipeStacks(ItemStack[] arr)
    {
        if (arr == null) return;
        for (int i = 0; i < arr.Length; i++) arr[i] = V3Compat.EmptyStack();
    }

    /// <summary>
    /// Throws instead of skipping, so a null equipment object or a slot that cannot be cleared
    /// aborts the wipe before the save.
    /// </summary>
    internal static void WipeEquipment(Equipment eq)
    {
        if (eq == null) throw new InvalidOperationException("Saved equipment is unavailable.");
        int count = eq.GetSlotCount();
        for (int slot = 0; slot < count; slot++)
        {
            if (!V3Compat.SetSavedEquipmentItem(eq, slot, V3Compat.EmptyItem()))
                throw new InvalidOperationException("Saved equipment cannot be cleared safely.");
        }
    }
}

/// <summary>
/// Full player reset: clears progression, kills and deaths on the live player, kicks them,
/// then backs up and deletes the offline .ttp so a fresh survivor is created.
/// Usage: rpd <player> [confirm]
/// </summary>
public class ConsoleCmdResetPlayerData : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("rpd", null, new[] { "rpd", "resetplayerdata", "pc-rpd" });
    public override string getDescription() => "CylaLix: full player reset — level, skills, kills, deaths, inventory (DESTRUCTIVE).";
    public override string getHelp() => "rpd <player>   (re-run with a trailing 'confirm' within 30s)\nResets level/skills/XP-deficit/kills/deaths AND wipes inventory.\nOnline players are kicked; the offline .ttp is replaced with a fresh\nspawn and the old file is backed up to CylaLixData/resets-backup/.";
    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: rpd <player> [confirm]"); return; }
        string who = _params[0];
        var flags = _params.Skip(1).ToList();
        // Only a trailing 'confirm' matters. Any other extra arguments are ignored.
        bool confirmed = flags.Count > 0 && flags[flags.Count - 1].Equals("confirm", StringComparison.OrdinalIgnoreCase);
        // The confirmation key is the player name alone.
        if (!ResetUtil.CheckConfirm(_senderInfo, "rpd", new[] { who }, confirmed))
        { SdtdConsole.Instance.Output("rpd: this will FULLY RESET " + who + " (level, skills, kills, deaths, inventory). " + string.Format("The old save is backed up first. Re-run as 'rpd {0} confirm' within {1}s to proceed.", who, 30)); return; }

        // token used for the offline save name — prefer the resolved stem, fall back to who
        string token = who;
        var ci = PlayerResolve.Online(who, out EntityPlayer live);
        if (ci != null)
        {
            string stem0 = PlayerResolve.SaveFileToken(ci);
            if (!string.IsNullOrEmpty(stem0)) token = stem0;
            if (live != null)
            {
                // Each reset step is wrapped separately so that one failure does not stop the
                // steps after it.
                try { live.Progression?.ResetProgression(true, false, false); } catch { }
                try { if (live.Progression != null) live.Progression.SkillPoints = 0; } catch { }
                try { if (live.Progression != null) live.Progression.ExpDeficit = 0; } catch { }
                try { live.KilledZombies = 0; } catch { }
                try { live.KilledPlayers = 0; } catch { }
                try { live.Died = 0; } catch { }
                // Runs after the live edits and before the kick.
                ResetUtil.Sync(ci, live);
            }
            SdtdConsole.Instance.Output("rpd: " + ci.playerName + " is online — kicking to apply the full reset.");
            try { SdtdConsole.Instance.ExecuteSync(string.Format("kick {0} \"player data reset by admin\"", ci.entityId), null); } catch { }
        }

        if (!ResetUtil.ResolveOfflineFile(token, out string dir, out string stem, out string perr))
        { SdtdConsole.Instance.Output("rpd: " + perr); return; }
        // back up the original .ttp BEFORE we touch it (safety net)
        string bak = ResetUtil.BackupTtp(dir, stem);

        // inventory wipe = delete the .ttp (and its .bak)
        bool res = false;
        bool had = false;
        string derr = "";
        try
        {
            string ttp = Path.Combine(dir, stem + ".ttp");
            had = File.Exists(ttp);
            // The reset counts as done only if the file is really gone after Delete.
            if (had) { File.Delete(ttp); res = !File.Exists(ttp); }
            string b = ttp + ".bak";
            // The companion .bak file is removed on a best-effort basis, and a failure here does
            // not change the result.
            if (File.Exists(b)) { try { File.Delete(b); } catch { } }
        }
        catch (Exception e) { derr = e.Message; }

        // By this point an online player's live stats have already been reset and the player
        // kicked.
        if (!had) { SdtdConsole.Instance.Output("rpd: no save file found for " + who + " (looked for stem '" + stem + "')"); return; }
        if (!res) { SdtdConsole.Instance.Output("rpd: FAILED to delete " + stem + ".ttp" + (string.IsNullOrEmpty(derr) ? " (still present after delete)" : " (" + derr + ")") + " — player NOT reset."); return; }

        SdtdConsole.Instance.Output("rpd: " + stem + " has been reset to a fresh survivor." + (bak != null ? " (old save backed up)" : ""));
    }
}

/// <summary>
/// Remove a player's owned-drone data.
/// Usage: rdd <player>  (drones are linked to a player; removing them clears the 'drone limit reached')
/// </summary>
public class ConsoleCmdResetDroneData : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("rdd", null, new[] { "rdd", "resetdronedata", "pc-rdd" });
    public override string getDescription() => "CylaLix: remove a player's owned-drone data (fixes 'drone limit reached').";
    public override string getHelp() => "rdd <player>   (re-run with a trailing 'confirm' within 30s)\nRemoves the player's owned drones (live entities + the owned-entity record).\nPlayer must be ONLINE — the owned-entity list lives on the live EntityAlive.";
    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: rdd <player> [confirm]"); return; }
        string who = _params[0];
        var flags = _params.Skip(1).ToList();
        bool confirmed = flags.Count > 0 && flags[flags.Count - 1].Equals("confirm", StringComparison.OrdinalIgnoreCase);
        // Confirmation is checked before the player is resolved, so an offline name still asks for
        // confirmation first.
        if (!ResetUtil.CheckConfirm(_senderInfo, "rdd", new[] { who }, confirmed))
        { SdtdConsole.Instance.Output("rdd: this will REMOVE " + who + "'s owned drones. " + string.Format("Re-run as 'rdd {0} confirm' within {1}s to proceed.", who, 30)); return; }

        // Owned-entity records exist only on a live entity, so an offline player cannot be
        // handled.
        if (!ResetUtil.Resolve(who, out ClientInfo ci, out EntityPlayer player, out string perr))
        { SdtdConsole.Instance.Output("rdd: " + perr + " — rdd needs the player online (owned-entity data is on the live entity)."); return; }

        int removed = 0;
        int despawned = 0;
        try
        {
            var list = player.ownedEntities; // EntityAlive.ownedEntities : List<OwnedEntityData>
            if (list != null)
            {
                // Snapshot drone-classed entries first — RemoveOwnedEntity mutates the list, so never
                // enumerate-and-remove it in one pass.
                var droneOwned = new List<OwnedEntityData>();
                foreach (var e in list)
                {
                    if (e == null) continue;
                    string cls = "";
                    // If the class name cannot be read, it stays "" and the entry is not treated
                    // as a drone.
                    try { cls = EntityClass.GetEntityClassName(V3Compat.GetOwnedEntityClassId(e)); } catch { }
                    if (IsDroneClass(cls)) droneOwned.Add(e);
                }
                foreach (var e in droneOwned)
                {
                    // The entity id is read before the record is removed, so the live entity can
                    // still be looked up afterwards.
                    int eid = V3Compat.GetOwnedEntityId(e);
                    // The removed count tracks records, while the despawned count tracks live
                    // entities. A record whose entity is already gone adds only to removed.
                    try { player.RemoveOwnedEntity(e); removed++; } catch { }
                    try { if (GameManager.Instance.World.GetEntity(eid) != null) { GameManager.Instance.World.RemoveEntity(eid, EnumRemoveEntityReason.Killed); despawned++; } } catch { }
                }
            }
            // also sweep any live Drone* entities owned by this player that are not in the list.
            try
            {
                // A second pass finds live drones whose owner field points at this player even if
                // they had no record. Every id is checked with GetEntity before removal.
                var all = GameManager.Instance.World?.Entities?.list;
                if (all != null)
                {
                    var toKill = new List<int>();
                    // Ids are collected first and removed only after the scan, working from a
                    // copied list.
                    foreach (var ent in all.ToList())
                    {
                        if (ent == null) continue;
                        string cls = "";
                        try { cls = EntityClass.GetEntityClassName(ent.entityClass); } catch { }
                        if (!IsDroneClass(cls)) continue;
                        int own = -1;
                        // If the owner cannot be read, it stays -1 and the entity is skipped.
                        try { own = ent.belongsPlayerId; } catch { }
                        if (own == player.entityId) toKill.Add(ent.entityId);
                    }
                    foreach (var id in toKill)
                    {
                        try { if (GameManager.Instance.World.GetEntity(id) != null) { GameManager.Instance.World.RemoveEntity(id, EnumRemoveEntityReason.Killed); despawned++; } } catch { }
                    }
                }
            }
            catch { }
        }
        catch (Exception e) { SdtdConsole.Instance.Output("rdd: " + e.Message); return; }

        // Reports both counts. Either or both can be zero when the player owns no drones.
        SdtdConsole.Instance.Output(string.Format("rdd: removed {0} drone record(s) and despawned {1} live drone(s) owned by {2}.", removed, despawned, ci.playerName));
    }

    /// <summary>
    /// Treats any class name containing "drone" in any case as a drone, so "junkDrone" matches. A
    /// null or empty name never matches.
    /// </summary>
    static bool IsDroneClass(string cls)
    {
        if (string.IsNullOrEmpty(cls)) return false;
        return cls.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
