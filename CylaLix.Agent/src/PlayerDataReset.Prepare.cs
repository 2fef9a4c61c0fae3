using System;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    internal static partial class PlayerDataReset
    {
        /// <summary>
        /// Enters maintenance for this operation: the "prepared" receipt is written durably first,
        /// and Persist then closes the admission gate, so no new request is admitted from here on.
        /// The reset time recorded here is what ValidateImport compares snapshot times against.
        /// </summary>
        private static void PrepareOnMainThread(PlayerDataResetRequest request)
        {
            lock (Sync)
            {
                // A resumed prepare of the same operation keeps its first reset time.
                DateTime resetAt = _receipt.OperationId == request.OperationId && _receipt.ResetAtUtc != null
                    ? _receipt.ResetAtUtc.Value : DateTime.UtcNow;
                Persist(new PlayerDataResetResponse { OperationId = request.OperationId, State = "prepared", Maintenance = true, ResetAtUtc = resetAt });
            }
            Log.Out("[CylaLix] Player data reset " + request.OperationId + " prepared; the host is in maintenance.");
        }
    }
}
