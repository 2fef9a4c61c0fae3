namespace CylaLix.Agent
{
    // Admission gate shared with the reset: while a reset holds the host in
    // maintenance, no new request is admitted, and the reset waits for the
    // ones already in flight.
    internal static class PlayerDataResetAdmission
    {
        internal static readonly object Sync = new object();
        /// <summary>
        /// Written only under Sync. Set from the receipt by the reset.
        /// </summary>
        internal static bool Active;
        internal static int Inflight;

        public static bool TryEnterRpc()
        {
            lock (Sync)
            {
                if (Active) return false;
                // Every successful TryEnterRpc must be paired with exactly one ExitRpc, or the
                // reset's prepare wait never reaches zero and times out.
                Inflight++;
                return true;
            }
        }

        public static void ExitRpc()
        {
            lock (Sync) Inflight--;
        }
    }
}
