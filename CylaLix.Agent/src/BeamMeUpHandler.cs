/*
 * Registers two router commands. beam_me_up teleports a player entity to its own X/Z, raised by a
 * lift on Y, by running the console teleportplayer command. beam_me_up_receipt only reads the
 * stored outcome of an earlier operation. Requests that carry an operation id go through a receipt
 * store, created lazily, so each id runs at most once and repeats get the recorded result.
 * Requests without an id run directly. The work happens inside MainThread.Run, and the response
 * reports Ok plus a SourceUncertain flag that marks whether the teleport command may already have
 * been issued.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Threading.Tasks;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>Site teleport targeted at the native 7DtD player entity.</summary>
    public static class BeamMeUpHandler
    {
        /// <summary>
        /// receiptDirectory is only consulted while a world exists. If no world is loaded,
        /// Receipts() throws and leaves receipts null, so a later call tries again. Both handlers
        /// turn that exception into a beam_receipt_store_unavailable response.
        /// </summary>
        public static void Register(CommandRouter router, Func<string> receiptDirectory)
        {
            object receiptGate = new object();
            BeamMeUpReceipts receipts = null;
            BeamMeUpReceipts Receipts()
            {
                // The lock stops two concurrent first calls from each building a store.
                lock (receiptGate)
                {
                    if (receipts != null) return receipts;
                    string root = null;
                    MainThread.Run(() =>
                    {
                        if (GameManager.Instance?.World == null)
                            throw new InvalidOperationException("beam_world_unavailable");
                        root = receiptDirectory();
                    });
                    return receipts = new BeamMeUpReceipts(root);
                }
            }
            router.Register("beam_me_up", payload => {
                // A null payload yields a default-constructed request.
                var request = payload?.ToObject<BeamMeUpRequest>() ?? new BeamMeUpRequest();
                BeamMeUpResponse response;
                // A null id skips the store. An empty string is not null, goes to the store, and
                // is rejected there by its 32-character id check.
                if (request.OperationId == null)
                {
                    // This command is explicitly non-idempotent. Never trust transport replay
                    // protection to provide operation identity; absent identity gets no repeat.
                    response = Invoke(request);
                }
                else
                    try {
                        // The store decides whether Invoke runs at all. An exception from creating
                        // the store reports an uncertain outcome instead of teleporting.
                        response = Receipts().Execute(request, () => Invoke(request));
                    } catch {
                        response = BeamMeUpReceipts.Unknown(request, "beam_receipt_store_unavailable");
                    }
                return Task.FromResult(JToken.FromObject(response));
            });
            router.Register("beam_me_up_receipt", payload => {
                var request = payload?.ToObject<BeamMeUpRequest>() ?? new BeamMeUpRequest();
                BeamMeUpResponse response;
                // This query never invokes the teleport. It only returns what the store has
                // recorded.
                try { response = Receipts().Read(request); }
                catch { response = BeamMeUpReceipts.Unknown(request, "beam_receipt_store_unavailable"); }
                return Task.FromResult(JToken.FromObject(response));
            });
        }

        private static BeamMeUpResponse Invoke(BeamMeUpRequest request)
        {
            // Ok starts false, so every early return below reports a failure with the error that
            // is set.
            var result = new BeamMeUpResponse { OperationId = request.OperationId, Ok = false, SourceUncertain = false };
            // invoked turns true just before the console command. Failures before that point are
            // certain not to have moved the player (SourceUncertain false), and failures after it
            // may have.
            bool invoked = false;
            try
            {
                MainThread.Run(() =>
                {
                    try
                    {
                        // A null NotAfterUtc applies no deadline here. Requests that go through
                        // the receipt store must carry a UTC deadline to pass its validation.
                        if (request.NotAfterUtc is DateTime admittedUntil && DateTime.UtcNow > admittedUntil)
                        { result.Error = "beam_admission_expired"; return; }
                        var player = GameManager.Instance?.World?.GetEntity(request.EntityId) as EntityPlayer;
                        if (player == null) { result.Error = "player_offline"; return; }
                        // For receipt-backed requests, the platform id is resolved again to an
                        // online client. That client must have the same entity id and the very
                        // same player object, so an entity id that now belongs to someone else is
                        // refused.
                        if (!string.IsNullOrEmpty(request.OperationId))
                        {
                            ClientInfo info = PlayerResolve.Online(request.PlatformId ?? "", out EntityPlayer entityPlayer);
                            if (info == null || info.entityId != request.EntityId ||
                                !ReferenceEquals(entityPlayer, player))
                            { result.Error = "beam_player_identity_changed"; return; }
                        }
                        var pos = player.GetPosition();
                        double px = pos.x, py = pos.y, pz = pos.z;
                        // Each coordinate must be finite and within int range before the int casts
                        // below, which would otherwise give meaningless values.
                        if (double.IsNaN(px) || double.IsInfinity(px) ||
                            px < int.MinValue || px > int.MaxValue ||
                            double.IsNaN(py) || double.IsInfinity(py) ||
                            py < int.MinValue || py > int.MaxValue ||
                            double.IsNaN(pz) || double.IsInfinity(pz) ||
                            pz < int.MinValue || pz > int.MaxValue)
                        { result.Error = "beam_coordinates_invalid"; return; }
                        // Lift is raised to at least 1, and the sum is done in long so that
                        // overflow past int.MaxValue is caught. Example: py 64.7 truncates to 64,
                        // and with Lift 2, Y becomes 66.
                        long lifted = (long)(int)py + Math.Max(1, request.Lift);
                        if (lifted > int.MaxValue || lifted < int.MinValue)
                        { result.Error = "beam_coordinates_invalid"; return; }
                        result.X = (int)px; result.Y = (int)lifted; result.Z = (int)pz;
                        var console = SdtdConsole.Instance;
                        if (console == null) { result.Error = "beam_console_unavailable"; return; }
                        invoked = true;
                        // InvariantCulture keeps the numbers free of locale-specific formatting in
                        // the command text.
                        var response = console.ExecuteSync(string.Format(CultureInfo.InvariantCulture,
                            "teleportplayer {0} {1} {2} {3}", request.EntityId, result.X, result.Y, result.Z), null);
                        // Only empty output counts as success. Null or any output lines mark the
                        // outcome uncertain, and the joined lines become the error.
                        if (response == null || response.Count != 0)
                        { result.SourceUncertain = true; result.Error = response == null
                            ? "beam_command_output_unavailable" : string.Join("\n", response); return; }
                        result.Ok = true;
                    }
                    catch (Exception ex)
                    { result.SourceUncertain = invoked; result.Error = ex.Message; }
                });
            }
            catch (Exception ex)
            { result.Ok = false; result.SourceUncertain = invoked; result.Error = ex.Message; }
            return result;
        }
    }
}
