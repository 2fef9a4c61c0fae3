using System.Collections.Generic;
using System.Reflection;
using CylaLix.Agent;

namespace CylaLix.Agent
{
    // ---- rb-friend ----------------------------------------------------------
    //
    // Grants MUTUAL land-claim ALLY access between two players, by adding each
    // player to the OTHER player's land-claim ACL. "Friend" here = land-claim
    // ACL ally, not a separate friends list.
    //
    // Usage:
    //   af <playerA> <playerB>   -> mutual ally (admin/console form)
    //   af <platformId>          -> allies the in-game caller with the target
    //
    // Players are resolved ONLINE first (ClientInfo by name / entityId / platform
    // combined-string), falling back to OFFLINE player data by platform id.

    public class ConsoleCmdRbFriend : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("friend", new[] { "rb-friend" }, new[] { "af", "addfriend" }); }
        public override string getDescription()
        {
            return "CylaLix: grant mutual land-claim ALLY access between two players (ACL allow-list, not a cosmetic friends list).";
        }

        public override string getHelp()
        {
            return "Grants MUTUAL land-claim ally access (each player is added to the other's\n" +
                   "land-claim ACL, so each can build/access inside the other's claimed area).\n\n" +
                   "Usage:\n" +
                   "  af <playerA> <playerB>   ally the two players (admin/console form)\n" +
                   "  af <platformId>          ally the CALLER with the target (in-game single-arg)\n\n" +
                   "Players resolve online (name / entityId / Steam_/EOS_ combined-string) or\n" +
                   "offline (platformId combined-string). This is the land-claim ACL, not chat.";
        }

        public override int DefaultPermissionLevel { get { return 0; } } // admin

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            var gm = GameManager.Instance;
            var ppl = gm.persistentPlayers; // PersistentPlayerList in GameManager
            // Without the persistent player list neither ACL can be changed, so the command stops
            // before parsing arguments.
            if (ppl == null)
            {
                SdtdConsole.Instance.Output("af: persistentPlayers unavailable");
                return;
            }

            string tokenA, tokenB;
            // With two or more arguments, anything after the second is ignored.
            if (_params.Count >= 2)
            {
                tokenA = _params[0];
                tokenB = _params[1];
            }
            else if (_params.Count == 1)
            {
                // single-arg: ally the CALLER with the one given target. The
                // caller must be an online player.
                string callerToken = _senderInfo.RemoteClientInfo?.PlatformId?.CombinedString;
                if (string.IsNullOrEmpty(callerToken))
                {
                    SdtdConsole.Instance.Output("af: single-arg form (af <platformId>) needs an in-game caller. From console use: af <playerA> <playerB>");
                    return;
                }
                tokenA = callerToken;
                tokenB = _params[0];
            }
            else
            {
                SdtdConsole.Instance.Output("usage: af <playerA> <playerB>   |   af <platformId> (in-game, allies you with the target)");
                return;
            }

            // Display names start as the raw tokens and are only replaced when resolution finds a
            // player name.
            string dispA = tokenA, dispB = tokenB;
            PersistentPlayerData ppdA = ResolvePpd(ppl, tokenA, ref dispA);
            if (ppdA == null)
            {
                SdtdConsole.Instance.Output("af: no player data for '" + tokenA + "'");
                return;
            }

            PersistentPlayerData ppdB = ResolvePpd(ppl, tokenB, ref dispB);
            if (ppdB == null)
            {
                SdtdConsole.Instance.Output("af: no player data for '" + tokenB + "'");
                return;
            }

            var idA = ppdA.PrimaryId;
            var idB = ppdB.PrimaryId;
            if (idA == null || idB == null)
            {
                SdtdConsole.Instance.Output("af: a player is missing a primary id");
                return;
            }
            // Compared by combined id string, so two tokens naming the same player (for example a
            // name and its platform id) are rejected.
            if (idA.CombinedString == idB.CombinedString)
            {
                SdtdConsole.Instance.Output("af: cannot ally a player with themselves");
                return;
            }

            // grant mutual ally access = each is added to the OTHER's land-claim ACL.
            bool addedA = TryAddAcl(ppdA, idB); // B -> A's ACL
            // Short-circuits: B's ACL is only touched when A's add worked. If B's add fails after
            // that, A's grant is still in place.
            bool addedB = addedA && TryAddAcl(ppdB, idA); // A -> B's ACL
            if (!addedA || !addedB)
            {
                SdtdConsole.Instance.Output("af: land-claim allies are not supported on this game build (ACL API changed in 3.0).");
                return;
            }

            // persist the change (best-effort)
            try { V3Compat.SavePersistentPlayerData(); } catch { /* best-effort */ }

            SdtdConsole.Instance.Output("af: '" + dispA + "' and '" + dispB + "' are now mutual land-claim allies.");
        }

        /// <summary>
        /// Add `allyId` to `ppd`'s land-claim ACL through whichever of the known
        /// add methods this game build exposes. Returns false if none is found.
        /// </summary>
        private static bool TryAddAcl(PersistentPlayerData ppd, PlatformUserIdentifierAbs allyId)
        {
            if (ppd == null || allyId == null) return false;

            var t = ppd.GetType();
            // Names are tried in order and the first method with a single
            // PlatformUserIdentifierAbs parameter wins; a method that throws moves on to the next
            // name.
            var methodNames = new[] { "AddPlayerToACL", "AddAlly", "AddToACL", "AddAcl", "AddAllowedUser" };
            foreach (var name in methodNames)
            {
                try
                {
                    var m = t.GetMethod(name, new[] { typeof(PlatformUserIdentifierAbs) });
                    if (m != null) { m.Invoke(ppd, new object[] { allyId }); return true; }
                }
                catch { /* try the next name */ }
            }

            return false;
        }

        /// <summary>
        /// Resolve a player token to its persistent data: first try the live
        /// online ClientInfo (name / entityId / platform combined-string),
        /// and fall back to an offline platform id. Returns null if unresolvable
        /// (offline player unknown to the server).
        /// </summary>
        private static PersistentPlayerData ResolvePpd(PersistentPlayerList ppl, string token, ref string displayName)
        {
            try
            {
                // Online lookup comes first so names and entity ids work; any exception falls
                // through to the offline path.
                var ci = ConsoleHelper.ParseParamIdOrName(token, true, false);
                if (ci != null)
                {
                    // Entity id is tried first, then cross-platform id, then platform id, since
                    // any of them may be missing from the list.
                    var ppd = ppl.GetPlayerDataFromEntityID(ci.entityId);
                    if (ppd == null && ci.CrossplatformId != null) ppd = ppl.GetPlayerData(ci.CrossplatformId);
                    if (ppd == null && ci.PlatformId != null) ppd = ppl.GetPlayerData(ci.PlatformId);
                    if (ppd != null)
                    {
                        if (!string.IsNullOrEmpty(ci.playerName)) displayName = ci.playerName;
                        return ppd;
                    }
                }
            }
            catch { /* not online / unparseable */ }

            try
            {
                // The offline path only understands a platform combined-string; a bare name for an
                // offline player fails here.
                var id = PlatformUserIdentifierAbs.FromCombinedString(token, false);
                if (id != null)
                {
                    var ppd = ppl.GetPlayerData(id);
                    if (ppd != null)
                    {
                        try
                        {
                            // If reading the stored name throws, the player is still returned and
                            // the display name stays as the token.
                            var n = ppd.PlayerName?.DisplayName;
                            if (!string.IsNullOrEmpty(n)) displayName = n;
                        }
                        catch { /* keep token */ }
                        return ppd;
                    }
                }
            }
            catch { /* unparseable */ }

            return null;
        }
    }
}
