namespace CylaLix.Agent
{
    /// <summary>
    /// Whether a player has a storage container open or locked, answered by the Supply Relay's
    /// lock probe. A container whose state cannot be read counts as busy, so nothing moves items
    /// out of a box in use.
    /// </summary>
    internal static class NativeStorageLock
    {
        internal static bool IsBusy(object container)
        {
            return SupplyRelayReader.IsBusy(null, container);
        }
    }
}
