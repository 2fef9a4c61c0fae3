/*
 * Serves several agent requests for the game server: party quick-join, quest POI lookup and a
 * snapshot of multi-member parties, plus state objects for item removal, removal checks, a full
 * map uncover and live inventory wipes. Each request handler turns the JToken payload into its
 * request type, using a new instance when the payload is null, and does its game work inside a
 * MainThread.Run callback. It then serializes the response object that the callback filled in.
 * RemoveItemState records inventory sync revisions and the section it acted on, and
 * RemoveItemCheck reads both later to recount the item and see whether a newer client sync has
 * arrived. Matcher delegates are built on first use and cached in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        private sealed partial class RequestHandlers
        {
            /// <summary>
            /// Tries each rejection in order: joiner offline, target offline, same player, joiner
            /// already in a party, target party full. If none applies, it calls the game's
            /// invite-accept handler and then checks that the join really happened. Error codes are
            /// joiner_offline, target_offline, self, same_party, already_in_party, party_full and
            /// join_failed. Ok becomes true only on the verified path at the end.
            /// </summary>
            internal Task<JToken> PartyQuickJoin(JToken payload)
            {
                        // Server-initiated party quick-join through the game's own accept path.
                        var req  = payload?.ToObject<PartyQuickJoinRequest>() ?? new PartyQuickJoinRequest();
                        // Starts as a failure, so the only way to report success is the membership
                        // check after the game call.
                        var resp = new PartyQuickJoinResponse { Error = "join_failed" };

                        MainThread.Run(() =>
                        {
                            try
                            {
                                EntityPlayer joiner;
                                // A player counts as online only when the lookup returns non-null
                                // and also yields a non-null entity through the out parameter.
                                if (PlayerResolve.Online(req.JoinerPlatformId, out joiner) == null ||
                                    joiner == null)
                                {
                                    resp.Error = "joiner_offline";
                                    return;
                                }
                                EntityPlayer target;
                                if (PlayerResolve.Online(req.TargetPlatformId, out target) == null ||
                                    target == null)
                                {
                                    resp.Error = "target_offline";
                                    return;
                                }

                                // Both ids resolving to the same entity instance means a player is
                                // trying to join themselves.
                                if (object.ReferenceEquals(joiner, target))
                                {
                                    resp.Error = "self";
                                    return;
                                }

                                // Captured before the joiner check so an existing membership can
                                // be reported as same_party rather than already_in_party.
                                Party targetParty = target.Party;
                                if (joiner.Party != null)
                                {
                                    // Already in the requested party (no-op) or in a
                                    // different one — caller decides. Expose current count so
                                    // the caller knows what limit it was bumping against.
                                    resp.MemberCount = joiner.Party.MemberList?.Count ?? 0;
                                    // The count, limit and full flag describe the joiner's current
                                    // party, which may not be the target's.
                                    resp.MemberLimit = PartyCapacity.CurrentLimit(joiner.Party);
                                    resp.IsFull      = joiner.Party.IsFull();
                                    resp.Error = object.ReferenceEquals(joiner.Party, targetParty)
                                        ? "same_party"
                                        : "already_in_party";
                                    return;
                                }

                                // Authoritative capacity check before handing over to the game.
                                if (targetParty != null && targetParty.IsFull())
                                {
                                    // Only reached when the target already has a party. A target
                                    // with no party skips this check and goes straight to the game
                                    // call.
                                    resp.MemberCount = targetParty.MemberList?.Count ?? 0;
                                    resp.MemberLimit = PartyCapacity.CurrentLimit(targetParty);
                                    resp.IsFull      = true;
                                    resp.Error       = "party_full";
                                    return;
                                }

                                // The game performs the actual join, with the target in the role
                                // of inviter and the joiner in the role of acceptor.
                                Party.ServerHandleAcceptInvite(target, joiner);

                                // The target's party is read again because the game call may have
                                // created or replaced it. The join is confirmed only when the
                                // joiner holds that same party reference and its member list
                                // contains the joiner.
                                Party after = target.Party;
                                bool joined = after != null &&
                                              object.ReferenceEquals(joiner.Party, after) &&
                                              after.MemberList != null &&
                                              after.MemberList.Contains(joiner);
                                resp.MemberCount = after?.MemberList?.Count ?? 0;
                                resp.MemberLimit = PartyCapacity.CurrentLimit(after);
                                // Guarded on its own so that a failing IsFull reports false
                                // instead of turning a confirmed join into join_failed through the
                                // outer catch.
                                try { resp.IsFull = after?.IsFull() ?? false; } catch { resp.IsFull = false; }
                                resp.Ok    = joined;
                                // On success Error is an empty string, not null.
                                resp.Error = joined ? "" : "join_failed";
                            }
                            catch (Exception e)
                            {
                                // Any exception inside the game call or the checks is logged and
                                // reported as join_failed with Ok false.
                                Log.Warning("[CylaLix] party_quick_join: " + e.Message);
                                resp.Ok    = false;
                                resp.Error = "join_failed";
                            }
                        });

                        return Task.FromResult(JToken.FromObject(resp));
            }
            /// <summary>
            /// Looks up the online player and lets PoiProtectionPatch build the whole response.
            /// </summary>
            internal Task<JToken> ResolvePlayerQuestPoi(JToken payload)
            {
                var req = payload?.ToObject<ResolvePlayerQuestPoiRequest>()
                          ?? new ResolvePlayerQuestPoiRequest();
                // Stays player_not_online unless the player resolves. In that case the out
                // parameter replaces this object entirely with whatever TryResolveQuestPoi
                // outputs.
                var resp = new ResolvePlayerQuestPoiResponse { Error = "player_not_online" };
                MainThread.Run(() =>
                {
                    EntityPlayer p;
                    if (PlayerResolve.Online(req.PlatformId, out p) != null && p != null)
                        PoiProtectionPatch.TryResolveQuestPoi(p, out resp);
                });
                return Task.FromResult(JToken.FromObject(resp));
            }
            /// <summary>
            /// Walks every connected client, takes each one's party, and reports parties that have
            /// at least two members with a known platform id. Each member's client leads to the
            /// same party, so parties are removed as duplicates by a key built from their member
            /// ids.
            /// </summary>
            internal Task<JToken> PlayerSocialSnapshot(JToken payload)
            {
                var resp = new PlayerSocialSnapshotResponse();
                MainThread.Run(() =>
                {
                    try
                    {
                        var parties = new List<SocialParty>();
                        // Case-insensitive, to match the case-insensitive ordering used to build
                        // the key.
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                        var list = cm?.Clients?.List;
                        // With no client list, Parties is left at its initial value instead of
                        // being set to an empty array.
                        if (list == null) { return; }
                        foreach (var client in list)
                        {
                            if (client == null) continue;
                            EntityPlayer p;
                            try
                            {
                                // A failing entity lookup is treated like a missing entity, and
                                // that client is skipped.
                                p = GameManager.Instance?.World?.GetEntity(client.entityId) as EntityPlayer;
                            }
                            catch { p = null; }
                            var party = p?.Party;
                            // Solo players and players with no party are not reported.
                            if (party?.MemberList == null || party.MemberList.Count < 2) continue;

                            EntityPlayer leader = null;
                            try { leader = party.Leader; } catch { }

                            var members = new List<PartyMember>();
                            foreach (var member in party.MemberList)
                            {
                                if (member == null) continue;
                                string platformId = "";
                                string name = "";
                                try
                                {
                                    var mci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(member.entityId);
                                    // Prefers the platform id and falls back to the internal id,
                                    // and uses an empty string when neither is available.
                                    platformId = mci?.PlatformId?.CombinedString ??
                                                 mci?.InternalId?.CombinedString ?? "";
                                }
                                catch { }
                                try { name = member.PlayerDisplayName ?? member.EntityName ?? ""; } catch { }
                                // Members with no usable id are left out, which can bring a party
                                // under the two-member minimum checked below.
                                if (string.IsNullOrWhiteSpace(platformId)) continue;
                                members.Add(new PartyMember
                                {
                                    PlatformId = platformId,
                                    Name       = name,
                                    IsLeader   = leader != null && object.ReferenceEquals(leader, member)
                                });
                            }
                            if (members.Count < 2) continue;
                            // Ids are sorted case-insensitively before joining, so members "b" and
                            // "A" give the key "A|b" whichever member's client is visited first.
                            string key = string.Join("|",
                                members.Select(m => m.PlatformId).OrderBy(v => v, StringComparer.OrdinalIgnoreCase));
                            // HashSet.Add returns false for a key already seen, so each party is
                            // added once.
                            if (!seen.Add(key)) continue;
                            parties.Add(new SocialParty { Members = members.ToArray() });
                        }
                        resp.Parties = parties.ToArray();
                    }
                    catch (Exception e)
                    {
                        // A failure partway through leaves Parties unset even if some parties were
                        // already collected.
                        Log.Warning("[CylaLix] player_social_snapshot: " + e.Message);
                    }
                });
                return Task.FromResult(JToken.FromObject(resp));
            }
            /// <summary>
            /// Key selector for string-to-long pairs. The long value is ignored.
            /// </summary>
            internal string EntryKey(KeyValuePair<string, long> kv)
            {
                return kv.Key;
            }
            /// <summary>
            /// Sends entity eid a local message with the key agent.adventure_landed and the landing
            /// coordinates as the x and z parameters.
            /// </summary>
            internal void NotifyAdventureLanded(int eid, int landedX, int landedZ)
            {
                LocalPm(eid, "agent.adventure_landed",
                    V(new (string, object)[] { ("x", landedX), ("z", landedZ) }));
            }
            /// <summary>
            /// Reflection filter that accepts only a method named GetLoadedMods taking no
            /// parameters, so overloads with parameters are rejected.
            /// </summary>
            internal bool IsGetLoadedMods(MethodInfo x)
            {
                return x.Name == "GetLoadedMods" && x.GetParameters().Length == 0;
            }
        }

        /// <summary>
        /// router must be set before ReadAuthority is called. A null authority throws instead of
        /// being returned.
        /// </summary>
        private sealed class SupplyRelayAuthorityState
        {
            public CommandRouter router;
            internal string ReadAuthority()
            {
                return router.SupplyRelayAuthority
                    ?? throw new InvalidOperationException("Relay authority unavailable.");
            }
        }

        /// <summary>
        /// Carries one remove-item request through its main-thread step. Afterward, err holds a
        /// failure message, or ok is true and verifyClientRemoval with verifySection tells
        /// RemoveItemCheck where to recount.
        /// </summary>
        private sealed class RemoveItemState
        {
            public RemoveItemRequest req;
            public string err;
            /// <summary>
            /// Sync revisions captured before the removal action fires. RemoveItemCheck compares
            /// later revisions against them to see whether the client has reported since.
            /// </summary>
            public long baselineBeltRevision;
            public long baselineBagRevision;
            public long baselineEquipmentRevision;
            /// <summary>
            /// Matching quantity found before removal. removed is what the step claims to have
            /// removed.
            /// </summary>
            public int available;
            public int removed;
            public bool ok;
            public bool verifyClientRemoval;
            public string verifySection;
            /// <summary>
            /// Cached on first use by the ??= pattern in RemoveOnMainThread, so each delegate is
            /// created once per state.
            /// </summary>
            public Func<ClientInfo, bool> clientMatcher;
            public Func<InventorySlot, bool> equipmentNameMatcher;
            public Func<InventorySlot, bool> stackNameMatcher;
            public Func<InventorySlot, bool> remainingNameMatcher;
            /// <summary>
            /// With a section, it checks one exact slot and fires a client removal action for that
            /// section, but only when the request covers every matching item there. Without a
            /// section, it needs the boot-time hook, counts belt and bag, and fires a
            /// pre-registered action_rb_ sequence. Both paths leave the real outcome to
            /// RemoveItemCheck.
            /// </summary>
            internal void RemoveOnMainThread()
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(req.ItemName)) { err = "itemName required"; return; }
                                if (req.Quantity <= 0) { err = "quantity must be > 0"; return; }
                                var clients = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.List;
                                // Assigning inside the null-coalescing expression caches the
                                // delegate for later calls on the same state.
                                var ci = clients.FirstOrDefault(clientMatcher ?? (clientMatcher = IsRequestedClient));
                                if (ci == null) { err = "player not online"; return; }
                                // The client has to have a loaded player entity, because the game
                                // event targets that entity.
                                if (!GameManager.Instance.World.Players.dict.TryGetValue(ci.entityId, out var ep) || ep == null)
                                { err = "EntityPlayer not loaded"; return; }
                                var inventory = InventoryReader.Read(req.PlatformId, null);
                                // Only inventory read from the live entity is accepted, so slot
                                // contents reflect what the client last synced.
                                if (!inventory.Found || !inventory.PlayerOnline ||
                                    inventory.Source != "live_entity")
                                {
                                    err = "live inventory has not been received from the client yet";
                                    return;
                                }
                                // Recorded before any action fires, so any later revision increase
                                // comes after the removal attempt.
                                baselineBeltRevision = inventory.BeltSyncRevision;
                                baselineBagRevision = inventory.BagSyncRevision;
                                baselineEquipmentRevision = inventory.EquipmentSyncRevision;

                                // Normalized, so " Bag " becomes "bag". An empty or null section
                                // falls through to the carried-inventory path below.
                                string section = (req.Section ?? "").Trim().ToLowerInvariant();
                                if (!string.IsNullOrEmpty(section))
                                {
                                    var slotMatch = new SlotIndexMatch();
                                    // A section without a slot index is rejected, not treated as
                                    // the whole section.
                                    if (req.SlotIndex == null) { err = "slotIndex required with section"; return; }
                                    slotMatch.slotIndex = req.SlotIndex.Value;
                                    if (section == "equipment")
                                    {
                                        // The index must lie within 0 to the section's slot count
                                        // minus one.
                                        if (slotMatch.slotIndex < 0 || slotMatch.slotIndex >= inventory.EquipmentSlotCount)
                                        { err = "equipment slot out of range"; return; }
                                        var eItem = inventory.Equipment.FirstOrDefault(slotMatch.MatchesEquipmentSlot);
                                        if (eItem == null) { err = "equipment slot is empty"; return; }
                                        string eName = eItem.ItemName;
                                        // The case-insensitive name check rejects a request based
                                        // on a stale view of the slot.
                                        if (!string.Equals(eName, req.ItemName, StringComparison.OrdinalIgnoreCase))
                                        { err = "slot changed: expected " + req.ItemName + ", found " + eName; return; }
                                        // The slot's quality must still match the requested
                                        // quality unless the request leaves quality open.
                                        if (!RemoveQualityMatches(eItem)) { err = "slot quality changed"; return; }
                                        if (req.Quantity != 1) { err = "equipped items have quantity 1"; return; }
                                        // Counts every equipped slot holding the same item name.
                                        // With two copies equipped, available is 2, which does not
                                        // equal the required 1, so the request is refused.
                                        available = inventory.Equipment.Count(
                                            equipmentNameMatcher ?? (equipmentNameMatcher = IsRequestedEquipmentItem));
                                        if (available != req.Quantity)
                                        {
                                            err = "cannot safely remove one equipped copy while " +
                                                available + " matching copies exist; use the equipment wipe";
                                            return;
                                        }
                                        // The action name comes from the hook for this item and
                                        // section, and it must exist as a registered game event
                                        // sequence before it is fired.
                                        string eAct = WorldStaticDataHook.SectionActionName(req.ItemName, "equipment");
                                        if (!GameEventManager.GameEventSequences.ContainsKey(eAct))
                                        { err = "client removal action unavailable"; return; }
                                        GameEventManager.Current.HandleAction(eAct, null, ep,
                                            false, "", "", false, true, "", null);
                                        // removed is set to the requested quantity before anything
                                        // is verified. verifyClientRemoval tells the caller a
                                        // recount is still needed.
                                        removed = req.Quantity;
                                        ok = true;
                                        verifyClientRemoval = true;
                                        verifySection = "equipment";
                                        Log.Out("[CylaLix] RemoveItem client-synced equipment item "
                                            + req.ItemName + " from " + req.PlatformId);
                                        return;
                                    }
                                    // Any other non-empty section value is rejected.
                                    if (section != "belt" && section != "bag")
                                    { err = "section must be belt, bag, or equipment"; return; }
                                    // Every section that is not "bag" reaches here as "belt", so
                                    // this choice is binary.
                                    var stacks = section == "bag" ? inventory.Bag : inventory.Belt;
                                    int sectionCount = section == "bag" ? inventory.BagSlotCount : inventory.BeltSlotCount;
                                    if (slotMatch.slotIndex < 0 || slotMatch.slotIndex >= sectionCount)
                                    { err = section + " slot out of range"; return; }
                                    var match = stacks.FirstOrDefault(slotMatch.MatchesSectionSlot);
                                    if (match == null) { err = section + " slot is empty"; return; }
                                    string liveName = match.ItemName;
                                    if (!string.Equals(liveName, req.ItemName, StringComparison.OrdinalIgnoreCase))
                                    { err = "slot changed: expected " + req.ItemName + ", found " + liveName; return; }
                                    if (!RemoveQualityMatches(match)) { err = "slot quality changed"; return; }
                                    // Sums all matching stacks in the section, not just the chosen
                                    // slot. For example, with stacks of 10 and 5 on the belt and a
                                    // request for 10, available is 15, so the request is refused.
                                    // It succeeds only when it accounts for every matching item in
                                    // the section.
                                    available = stacks.Where(stackNameMatcher ?? (stackNameMatcher = IsRequestedStackItem))
                                        .Sum(s => s.Count);
                                    if (available != req.Quantity)
                                    {
                                        err = "cannot safely remove one stack while " +
                                            available + " matching items exist in " + section +
                                            "; use the section wipe";
                                        return;
                                    }
                                    string act = WorldStaticDataHook.SectionActionName(req.ItemName, section);
                                    if (!GameEventManager.GameEventSequences.ContainsKey(act))
                                    { err = "client removal action unavailable"; return; }
                                    GameEventManager.Current.HandleAction(act, null, ep, false, "", "", false, true, "", null);
                                    removed = req.Quantity;
                                    ok = true;
                                    verifyClientRemoval = true;
                                    verifySection = section;
                                    Log.Out("[CylaLix] RemoveItem client-synced " + section + ": "
                                        + removed + "x " + req.ItemName + " from " + req.PlatformId);
                                    return;
                                }

                                // The carried path depends on the boot-time hook. If the hook is
                                // off, the reason it recorded is reported.
                                if (!WorldStaticDataHook.Enabled)
                                { err = "remove_item disabled: " + (WorldStaticDataHook.FailureReason ?? "hook not initialized"); return; }

                                // Collects slot samples for the log line, so a failed match can be
                                // diagnosed from the names that were seen.
                                var probe = new SamplesScope { samples = new StringBuilder() };
                                int beltCount = CountMatching(inventory.Belt, "belt", ref probe);
                                int bagCount = CountMatching(inventory.Bag, "bag", ref probe);
                                // Equipment is not counted on this path.
                                available = beltCount + bagCount;

                                Log.Out("[CylaLix] RemoveItem probe for " + req.PlatformId + " ent=" + ci.entityId
                                        + " item=" + req.ItemName + " belt=" + beltCount + " bag=" + bagCount
                                        + "; samples: " + probe.samples.ToString());
                                // Unlike the sectioned path, this path only requires at least the
                                // requested amount, not an exact match.
                                if (available < req.Quantity)
                                { err = "insufficient: have " + available + ", asked " + req.Quantity; return; }

                                // The sequence name is "action_rb_" plus the item name, and it
                                // must have been registered earlier.
                                string actionName = "action_rb_" + req.ItemName;
                                if (!GameEventManager.GameEventSequences.ContainsKey(actionName))
                                { err = "no pre-baked sequence for `" + req.ItemName + "` (boot-time hook missed it?)"; return; }

                                GameEventManager.Current.HandleAction(actionName, null, ep, false, "", "", false, true, "", null);
                                try
                                {
                                    // Sends the client an approved game event response for the
                                    // action. A send failure is only logged and does not undo the
                                    // action.
                                    ci.SendPackage(NetPackageManager.GetPackage<NetPackageGameEventResponse>().Setup(
                                        actionName, ci.entityId, string.Empty, string.Empty,
                                        NetPackageGameEventResponse.ResponseTypes.Approved, -1, -1, false, ""));
                                }
                                catch (Exception sendError)
                                {
                                    Log.Warning("[CylaLix] RemoveItem: response packet failed (continuing): " + sendError.Message);
                                }
                                // removed stays 0 here because the amount taken is only known
                                // after the recount. verifySection "carried" makes RemoveItemCheck
                                // look at belt and bag together.
                                removed = 0;
                                ok = true;
                                verifyClientRemoval = true;
                                verifySection = "carried";
                            }
                            catch (Exception e) { err = e.GetType().Name + ": " + e.Message; }
                        }
            /// <summary>
            /// Matches a client whose platform id or internal id has a readable identifier equal to
            /// the requested id.
            /// </summary>
            internal bool IsRequestedClient(ClientInfo c) => c?.PlatformId?.ReadablePlatformUserIdentifier == req.PlatformId || c?.InternalId?.ReadablePlatformUserIdentifier == req.PlatformId;
            internal bool RemoveQualityMatches(InventorySlot value)
            {
                // A missing or non-positive requested quality accepts any quality. Otherwise the
                // slot quality must be equal to it.
                return !req.Quality.HasValue || req.Quality.Value <= 0 || value.Quality == req.Quality.Value;
            }
            /// <summary>
            /// Case-insensitive name comparison, used through the cached equipmentNameMatcher.
            /// </summary>
            internal bool IsRequestedEquipmentItem(InventorySlot candidate)
            {
                return string.Equals(candidate.ItemName, req.ItemName, StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Same comparison as the equipment matcher, cached separately as stackNameMatcher.
            /// </summary>
            internal bool IsRequestedStackItem(InventorySlot candidate)
            {
                return string.Equals(candidate.ItemName, req.ItemName, StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Sums counts of stacks whose name equals the requested name exactly and
            /// case-sensitively, unlike the other matchers. It logs the first eight slots and every
            /// matching slot, so a bag of 20 slots holding the item in slot 15 logs slots 0 to 7
            /// and slot 15.
            /// </summary>
            internal int CountMatching(IEnumerable<InventorySlot> stacks, string label,
            ref SamplesScope probe)
            {
                int total = 0; int seen = 0;
                // A null section is noted in the samples and counts as zero.
                if (stacks == null) { probe.samples.Append(label + "=null;"); return 0; }
                foreach (var s in stacks)
                {
                    seen++;
                    string itemName2 = s.ItemName;
                    bool match = itemName2 == req.ItemName;
                    if (seen <= 8 || match) probe.samples.Append(label + "[" + s.Index + "]=" + itemName2 + "x" + s.Count + ";");
                    if (match) total += s.Count;
                }
                return total;
            }
        }

        /// <summary>
        /// Holds the requested slot index for use as a LINQ predicate. Both methods compare
        /// InventorySlot.Index with it.
        /// </summary>
        private sealed class SlotIndexMatch
        {
            public int slotIndex;
            internal bool MatchesEquipmentSlot(InventorySlot s) => s.Index == slotIndex;
            internal bool MatchesSectionSlot(InventorySlot s) => s.Index == slotIndex;
        }

        /// <summary>
        /// Recounts the item after a removal action and reports whether a client sync newer than
        /// the baseline has arrived. The caller uses both to judge whether the removal took effect.
        /// </summary>
        private sealed class RemoveItemCheck
        {
            public int remaining;
            public bool newerAuthoritativeSync;
            public RemoveItemState State;
            internal void CheckOnMainThread()
                            {
                                    // The inventory must still come from the live entity.
                                    // Otherwise the check fails with a disconnect error.
                                    var inv = InventoryReader.Read(State.req.PlatformId, null);
                                    if (!inv.Found || !inv.PlayerOnline ||
                                        inv.Source != "live_entity")
                                    { State.err = "player disconnected before item removal was verified"; return; }
                                    // Any verifySection other than belt, bag or equipment,
                                    // including "carried", recounts belt and bag together.
                                    var stacks = State.verifySection == "belt" ? inv.Belt
                                        : State.verifySection == "bag" ? inv.Bag
                                        : State.verifySection == "equipment" ? inv.Equipment
                                        : inv.Belt.Concat(inv.Bag);
                                    // Built once and kept in the shared state, so repeated checks
                                    // reuse it.
                                    var nameMatcher = State.remainingNameMatcher ?? (State.remainingNameMatcher = s =>
                                        string.Equals(s.ItemName, State.req.ItemName, StringComparison.OrdinalIgnoreCase));
                                    // Negative counts are clamped to zero so they cannot cancel
                                    // out real stacks.
                                    remaining = stacks.Where(nameMatcher).Sum(s => Math.Max(0, s.Count));
                                    // True when the revision for the checked section is greater
                                    // than its baseline. For the carried path either belt or bag
                                    // is enough: a belt revision of 7 against a baseline of 6 sets
                                    // it even if the bag has not changed.
                                    newerAuthoritativeSync = State.verifySection == "belt"
                                            ? inv.BeltSyncRevision > State.baselineBeltRevision
                                            : State.verifySection == "bag" ? inv.BagSyncRevision > State.baselineBagRevision
                                            : State.verifySection == "equipment"
                                                ? inv.EquipmentSyncRevision > State.baselineEquipmentRevision
                                            : inv.BeltSyncRevision > State.baselineBeltRevision ||
                                            inv.BagSyncRevision > State.baselineBagRevision;
            }
        }

        /// <summary>
        /// resp must be set before Run, because the world-not-ready and exception paths write to
        /// resp.Error directly.
        /// </summary>
        private sealed class MapUncoverFullStartState
        {
            public MapUncoverFullResponse resp;
            internal void Run()
                    {
                        try
                        {
                            // A second start while one is running returns the current progress
                            // with Ok false and does not start again.
                            if (MapUncoverFullState.IsRunning())
                            {
                                resp = MapUncoverFullState.Snapshot();
                                resp.Ok = false;
                                resp.Error = "already_running";
                                return;
                            }

                            World w = GameManager.Instance?.World;
                            if (w == null)
                            {
                                resp.Error = "world_not_ready";
                                return;
                            }

                            // The uncover area is the whole world extent.
                            w.GetWorldExtent(out Vector3i worldMin, out Vector3i worldMax);

                            // The shared state is marked as begun before the run starts, so
                            // progress and finish callbacks have state to update.
                            MapUncoverFullState.Begin();
                            (string mapDirPath, string mapFilename) = V3Compat.Map.RunMapUncover(
                                worldMin,
                                worldMax,
                                (chunk, done, total, elapsed) =>
                                {
                                    // Re-render via the renderer if it's running so the palette
                                    // is current; otherwise just touch the chunk's map colors.
                                    if (V3Compat.Map.RendererHasInstance())
                                        V3Compat.Map.RenderSingleChunk(chunk);
                                    else
                                        V3Compat.Map.GetMapColors(chunk);
                                    // Progress is recorded for every chunk. The log line is
                                    // written every 5000 chunks and on the last one.
                                    MapUncoverFullState.Progress(done, total, elapsed);
                                    if (done % 5000 == 0 || done == total)
                                    {
                                        // Integer percentage with a guard for zero total. For
                                        // example, 5000 of 20000 gives 25.
                                        int pct = total > 0 ? (int)(100f * done / total) : 0;
                                        Log.Out("[CylaLix] map_uncover_full: " + done + "/" + total +
                                                " (" + pct + "%) elapsed=" + elapsed.ToString("F1") + "s");
                                    }
                                },
                                (chunks, duration) =>
                                {
                                    // The finish callback records the chunk count and duration in
                                    // the shared state.
                                    MapUncoverFullState.Finish(chunks, duration);
                                    Log.Out("[CylaLix] map_uncover_full done: " + chunks +
                                            " chunks in " + duration.ToString("F1") + "s");
                                });

                            Log.Out("[CylaLix] map_uncover_full started: " + mapDirPath + " → " + mapFilename);
                            // The response becomes a snapshot of the shared state right after the
                            // start, with Ok true.
                            resp = MapUncoverFullState.Snapshot();
                            resp.Ok = true;
                        }
                        catch (Exception e)
                        {
                            // The error goes into both the shared state and the response.
                            MapUncoverFullState.Error(e.Message);
                            resp.Error = e.Message;
                        }
                    }
        }

        private sealed partial class WipeInventoryLiveState
        {
            /// <summary>
            /// Expected values are belt, bag, equipment or all, as CountItems checks.
            /// </summary>
            public string section;
            public WipeInventoryLiveRequest req;
            public WipeInventoryLiveResponse resp;
            public int before;
            public bool offlineCompleted;
            /// <summary>
            /// Revisions recorded before the wipe, paired with the require flags that say which
            /// sections need a newer sync.
            /// </summary>
            public long baselineBeltRevision;
            public long baselineBagRevision;
            public long baselineEquipmentRevision;
            public bool requireBeltSync;
            public bool requireBagSync;
            public bool requireEquipmentSync;
            /// <summary>
            /// Names of the actions used for the wipe.
            /// </summary>
            public List<string> actionNames;
            /// <summary>
            /// Sums item counts over the selected section, or over all three when section is "all",
            /// with negative counts clamped to zero. For example, "all" with belt stacks of 3 and
            /// 2, a bag stack of 4 and one equipped item gives 10.
            /// </summary>
            internal int CountItems(PlayerInventoryResponse inventory)
                            {
                                int n = 0;
                                if (section == "belt" || section == "all")
                                    n += inventory.Belt.Sum(s => Math.Max(0, s.Count));
                                if (section == "bag" || section == "all")
                                    n += inventory.Bag.Sum(s => Math.Max(0, s.Count));
                                if (section == "equipment" || section == "all")
                                    n += inventory.Equipment.Sum(s => Math.Max(0, s.Count));
                                return n;
                            }
        }
    }
}
