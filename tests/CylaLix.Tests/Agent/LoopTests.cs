/*
 * Covers three loop and hook behaviours on the shared host: claim enter and leave events, the
 * anti-cheat poll reacting to god mode, and plain log lines forwarded as console_line events.
 * Every wait starts from an EventCount read just before the action that should raise the event, so
 * stale events cannot satisfy it.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The agent's background loops and log hooks, on their own timers.</summary>
    public class LoopTests
    {
        [Fact]
        public void ClaimEnforcerRaisesEnterAndLeaveEvents()
        {
            AgentServer.OnMain(() =>
            {
                AgentServer.Host.Join("ClaimWalker");
                AgentServer.Host.Move("ClaimWalker", 6000, GameManager.Instance.World.GetHeight(6000, 6000) + 1, 6000);
            });
            // The claim spans 6100 to 6120 on both axes. The start point at 6000 is outside it,
            // and 6110 is its centre.
            var claim = new JObject { ["claimId"] = "walk-1", ["type"] = "notify", ["wBound"] = 6100, ["eBound"] = 6120, ["sBound"] = 6100, ["nBound"] = 6120 };
            try
            {
                AgentServer.Rpc("sync_claims", new JObject { ["claims"] = new JArray(claim) });
                // Read after the sync and read again before leaving, so each wait matches only its
                // own event.
                int n = AgentServer.EventCount;
                AgentServer.OnMain(() => AgentServer.Host.Move("ClaimWalker", 6110, GameManager.Instance.World.GetHeight(6110, 6110) + 1, 6110));
                AgentServer.WaitEvent("claim_enter", n, p => (string)p["claimId"] == "walk-1" && (string)p["name"] == "ClaimWalker");
                n = AgentServer.EventCount;
                AgentServer.OnMain(() => AgentServer.Host.Move("ClaimWalker", 6000, GameManager.Instance.World.GetHeight(6000, 6000) + 1, 6000));
                AgentServer.WaitEvent("claim_leave", n, p => (string)p["claimId"] == "walk-1" && (string)p["name"] == "ClaimWalker");
            }
            finally { AgentServer.Rpc("sync_claims", new JObject { ["claims"] = new JArray() }); }
        }

        [Fact]
        public void AntiCheatPollDetectsGodModeAndRunsTheCommand()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("CheatGod"));
            try
            {
                // The {name} placeholder is filled with the player's name, as the detection
                // event's "kick CheatGod" text shows.
                AgentServer.Rpc("sync_anticheat", new JObject { ["godEnabled"] = true, ["godCommand"] = "kick {name}" });
                int n = AgentServer.EventCount;
                AgentServer.OnMain(() => AgentServer.Host.Player("CheatGod").IsGodMode.Value = true);
                AgentServer.WaitEvent("anticheat_detected", n, p => (string)p["name"] == "CheatGod" && p.ToString().Contains("kick CheatGod"));
                // The command is not only reported but run: the kicked client disappears from the
                // host.
                AgentServer.WaitFor(() => AgentServer.OnMain(() => AgentServer.Host.Client("CheatGod") == null), System.TimeSpan.FromSeconds(10), "CheatGod kicked");
            }
            finally { AgentServer.Rpc("sync_anticheat", new JObject()); }
        }

        [Fact]
        public void LogStreamerForwardsLogLinesAsConsoleLines()
        {
            // Both lines come from one main-thread call, so one start count serves both waits.
            // Log.Out arrives as level INF and Log.Warning as WRN.
            int n = AgentServer.EventCount;
            AgentServer.OnMain(() => { Log.Out("t-hooks plain line"); Log.Warning("t-hooks warning line"); });
            AgentServer.WaitEvent("console_line", n, p => (string)p["text"] == "t-hooks plain line" && (string)p["level"] == "INF");
            AgentServer.WaitEvent("console_line", n, p => (string)p["text"] == "t-hooks warning line" && (string)p["level"] == "WRN");
        }
    }
}
