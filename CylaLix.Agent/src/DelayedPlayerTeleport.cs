/*
 * Schedules a delayed teleportplayer console command for one client. ScheduleAsync first resolves
 * the client's entity on the main thread and captures the entity id, world and player object.
 * After the delay it returns to the main thread and confirms all three still belong to the same
 * connected client. Only then does it run the command and the optional completion callback, which
 * receives the entity id and the target x and z.
 */
using System;
using System.Threading.Tasks;

namespace CylaLix.Agent
{
    /// <summary>
    /// Teleports a client after a delay. The exact client session and entity are resolved on the
    /// game thread, then checked again immediately before the <c>teleportplayer</c> console command
    /// runs. Adventure teleports pass -1 as the height.
    /// </summary>
    public static class DelayedPlayerTeleport
    {
        public static Task HomeAsync(ClientInfo client, int x, int y, int z, int delayMilliseconds)
        {
            return ScheduleAsync(client, x, y, z, delayMilliseconds, "/tp", null);
        }

        public static Task AdventureAsync(ClientInfo client, int x, int z, int delayMilliseconds, Action<int,int,int> completed)
        {
            return ScheduleAsync(client, x, -1, z, delayMilliseconds, "/adventure", completed);
        }

        private static Task ScheduleAsync(ClientInfo client, int x, int y, int z, int delayMilliseconds, string commandName, Action<int,int,int> completed)
        {
            // These locals are written only inside the first main-thread callback. If that
            // callback bails out or has not set them, world stays null and no teleport is
            // scheduled.
            int eid = 0;
            World world = null;
            EntityPlayer player = null;

            MainThread.Run(() =>
            {
                if (!WorldStatsHelper.WorldReady || client.disconnecting) return;
                World ourWorld = GameManager.Instance?.World;
                int resolvedEid = client.entityId;
                // The connection manager must map the entity id back to this exact ClientInfo, so
                // a stale client object whose id now belongs to someone else is rejected.
                if (ourWorld == null ||
                    SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(resolvedEid) != client)
                    return;

                EntityPlayer entity = ourWorld.GetEntity(resolvedEid) as EntityPlayer;
                if (entity == null) return;

                eid = resolvedEid;
                world = ourWorld;
                player = entity;
            });

            if (world == null || player == null)
                return Task.CompletedTask;

            return Task.Run(async () =>
            {
                try
                {
                    // A negative delay other than -1 makes Task.Delay throw, which lands in the
                    // catch below and is logged with the command name.
                    await Task.Delay(delayMilliseconds).ConfigureAwait(false);
                    MainThread.Run(() =>
                    {
                        // Every captured value is compared again because, during the delay, the
                        // player may disconnect or get a new entity, or the world may change. Any
                        // mismatch drops the teleport without a log line.
                        if (!WorldStatsHelper.WorldReady || client.disconnecting ||
                            client.entityId != eid ||
                            GameManager.Instance?.World != world ||
                            SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(eid) != client ||
                            world.GetEntity(eid) != player)
                            return;

                        SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(
                            string.Format("teleportplayer {0} {1} {2} {3}", eid, x, y, z), null);
                        completed?.Invoke(eid, x, z);
                    });
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] " + commandName + ": " + ex.Message);
                }
            });
        }
    }
}
