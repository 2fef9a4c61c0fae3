using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLix.Agent
{
    // One-shot wipe of vehicles and/or drones after a server restart.
    // Both toggles are off by default. A toggle that arrives later than the
    // config-arrival window after the restart is ignored, and the wipe runs
    // at most once per process even if config_update is replayed. The
    // removal itself is dispatched to the main thread via MainThread.Run.
    public static class VehicleCleanup
    {
        // A config toggle is only honoured if it arrives within this time
        // after the restart edge.
        private const long ConfigArrivalWindowMs = 60000;

        /// <summary>
        /// Both toggles start off, so a wipe without any config_update wipes nothing.
        /// </summary>
        private static bool _vehicles;
        private static bool _drones;
        // Set by the first config_update since process start.
        private static bool _configReceived;
        // Armed by the first restart of a process run; later calls are ignored.
        private static bool _armed;
        /// <summary>
        /// Set once, when RunOnRestart arms; the config window is measured from here.
        /// </summary>
        private static long _bootMs;
        // Set exactly once, under the same lock as the flags it latches.
        private static bool _done;
        private static readonly object _lock = new object();

        public static void Set(bool vehicles, bool drones)
        {
            // When PrismaCompat.Enabled, the toggles are neither stored nor acted on.
            if (PrismaCompat.Enabled) return;

            bool run = false;
            lock (_lock)
            {
                _vehicles = vehicles;
                _drones = drones;
                _configReceived = true;
                Log.Out($"[CylaLix] VehicleCleanup: config set (vehicles={vehicles}, drones={drones}).");

                // Run now if the restart already happened and this toggle
                // arrived within the config window.
                if (_armed && !_done
                    && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _bootMs <= ConfigArrivalWindowMs)
                    run = true;
            }
            // Called after the lock is released. Execute's own _done check means a Set racing
            // RunOnRestart still wipes at most once.
            if (run) Execute();
        }

        public static void RunOnRestart()
        {
            if (PrismaCompat.Enabled) return;

            bool run = false;
            lock (_lock)
            {
                if (_armed) return;   // single-shot per process
                _armed = true;
                // Example: restart at T, config at T+45s runs the wipe; config at T+61s does not,
                // and the wipe never runs in this process.
                _bootMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Config already delivered: run now rather than waiting for
                // another callback.
                if (_configReceived && !_done)
                    run = true;
            }
            if (run) Execute();
        }

        private static void Execute()
        {
            bool wipeVehicles;
            bool wipeDrones;
            lock (_lock)
            {
                if (_done) return;
                // Latched before the toggles are looked at, so a run with both off still uses up
                // the one wipe. A later config with toggles on does nothing.
                _done = true;
                wipeVehicles = _vehicles;
                wipeDrones = _drones;
            }
            if (!wipeVehicles && !wipeDrones)
            {
                Log.Out("[CylaLix] VehicleCleanup: nothing to wipe (both toggles off).");
                return;
            }

            MainThread.Run(() =>
            {
                try
                {
                    World w = GameManager.Instance?.World;
                    // _done is already set, so a skipped wipe is not attempted again.
                    if (w == null)
                    {
                        Log.Warning("[CylaLix] VehicleCleanup: world not ready, skipped.");
                        return;
                    }

                    // Collect ids up front and remove afterwards, so the
                    // collections are not modified while being enumerated.
                    List<int> ids = new List<int>();

                    if (wipeVehicles)
                    {
                        VehicleManager vm = VehicleManager.Instance;
                        // Prefer VehicleManager's active list and fall back to scanning world
                        // entities. ToList snapshots either source.
                        foreach (Entity v in (vm != null ? vm.vehiclesActive.Cast<Entity>() : w.Entities.list.OfType<EntityVehicle>()).ToList())
                            if (v != null) ids.Add(v.entityId);
                    }

                    if (wipeDrones)
                    {
                        foreach (EntityDrone d in w.Entities.list.OfType<EntityDrone>().ToList())
                            if (d != null) ids.Add(d.entityId);
                    }

                    int removed = 0;
                    foreach (int id in ids)
                    {
                        // Per-entity catch so one failed removal does not stop the rest; removed
                        // counts successes only.
                        try
                        {
                            w.RemoveEntity(id, EnumRemoveEntityReason.Killed);
                            removed++;
                        }
                        catch (Exception e)
                        {
                            Log.Warning($"[CylaLix] VehicleCleanup.RemoveEntity({id}): {e.Message}");
                        }
                    }

                    Log.Out($"[CylaLix] VehicleCleanup: removed {removed} entity(ies) on restart "
                        + $"(vehicles={wipeVehicles}, drones={wipeDrones}).");
                }
                catch (Exception e)
                {
                    // Any other exception is logged here rather than propagated out of the queued
                    // action.
                    Log.Warning($"[CylaLix] VehicleCleanup.Execute: {e.Message}");
                }
            });
        }
    }
}
