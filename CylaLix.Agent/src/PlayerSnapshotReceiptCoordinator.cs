using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Receipts for player snapshot restores whose outcome cannot be told, e.g. when the restore
    /// handler itself failed. The panel keeps the operation id and asks again through
    /// player_snapshot_restore_status.
    /// </summary>
    public static class PlayerSnapshotReceiptCoordinator
    {
        public static PlayerSnapshotRestoreStatusResponse Unknown(PlayerSnapshotRestoreRequest request, string errorCode)
        {
            return new PlayerSnapshotRestoreStatusResponse
            {
                OperationId = request?.OperationId ?? "",
                PlatformId = request?.PlatformId ?? "",
                State = "unknown",
                Error = errorCode,
            };
        }
    }
}
