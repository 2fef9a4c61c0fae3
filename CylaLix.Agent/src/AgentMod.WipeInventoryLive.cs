/*
 * Handles the live inventory-wipe request: the section is checked, the wipe step runs on the main
 * thread, and a live wipe is then re-checked on the main thread until nothing remains and a newer
 * authoritative sync is seen, or the polls run out. Results and failures alike go back as the
 * serialized response, with failures in its Error field.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        private sealed partial class Handlers
        {
            // Drives WipeInventoryLiveState: the wipe runs on the main thread, and a live wipe is
            // then polled with WipeInventoryVerifyState until the client confirms every section.
            internal async Task<JToken> HandleWipeInventoryLive(JToken payload)
            {
                // A null payload becomes a default request, whose null Section then falls back to
                // "all".
                var req = payload?.ToObject<WipeInventoryLiveRequest>() ?? new WipeInventoryLiveRequest();
                var state = new WipeInventoryLiveState
                {
                    req = req,
                    resp = new WipeInventoryLiveResponse(),
                    section = (req.Section ?? "all").Trim().ToLowerInvariant(),
                    actionNames = new List<string>()
                };
                // The section was trimmed and lower-cased, so " Bag " passes as "bag"; any other
                // value fails here before the main thread is touched.
                if (state.section != "belt" && state.section != "bag" && state.section != "equipment" && state.section != "all")
                {
                    state.resp.Error = "section must be belt, bag, equipment or all";
                    return JToken.FromObject(state.resp);
                }
                MainThread.Run(state.Run);
                // An offline completion, an error, or no recorded clear actions returns without
                // polling.
                if (state.offlineCompleted || state.resp.Error != null || state.actionNames.Count == 0)
                {
                    // A live player whose sections were already empty needed no clear action.
                    if (state.resp.Error == null && !state.offlineCompleted)
                    {
                        state.resp.Ok = true;
                        state.resp.RemovedCount = 0;
                    }
                    return JToken.FromObject(state.resp);
                }
                // Polls up to 80 times at 250 ms, about 20 seconds for the client to confirm.
                for (int attempt = 0; attempt < 80; attempt++)
                {
                    await Task.Delay(250);
                    // A fresh verify state on each attempt, so its remaining count and sync flag
                    // describe only this pass.
                    var check = new WipeInventoryVerifyState { wipe = state };
                    MainThread.Run(check.Verify);
                    if (state.resp.Error != null)
                        return JToken.FromObject(state.resp);
                    state.resp.RemainingCount = check.remaining;
                    // Zero remaining is not enough by itself; the pass must also have seen a newer
                    // authoritative sync before the wipe counts as confirmed.
                    if (check.remaining == 0 && check.newerAuthoritativeSync)
                    {
                        state.resp.Ok = true;
                        // RemovedCount reports the pre-wipe count kept in state.before.
                        state.resp.RemovedCount = state.before;
                        return JToken.FromObject(state.resp);
                    }
                }
                // RemainingCount keeps the value from the last poll.
                state.resp.Error = "client did not confirm the inventory wipe within 20 seconds";
                return JToken.FromObject(state.resp);
            }
        }
    }
}
