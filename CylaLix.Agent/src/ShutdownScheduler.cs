using System;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;

namespace CylaLix.Agent
{
    /// <summary>Countdown-to-restart logic with in-game broadcasts; optionally defers the restart until a blood moon ends.</summary>
    public static class ShutdownScheduler
    {
        // Global single-flight shutdown schedule: starting a new countdown cancels the previous one,
        // so there are never overlapping sleep loops or duplicate broadcasts.
        private static readonly object _sync = new object();
        private static CancellationTokenSource _cts;
        public static bool IsArmed { get { lock (_sync) return _cts != null; } }

        public static void Start(int minutes, bool bloodMoonAware = true)
        {
            // Arm a fresh timer: cancel anything already running first, then start a new one.
            Stop();
            var cts = new CancellationTokenSource();
            lock (_sync) _cts = cts;
            var ct  = cts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    int remaining = minutes;
                    while (remaining > 0)
                    {
                        if (ct.IsCancellationRequested) return;
                        // Warnings are broadcast every minute for the last 5 minutes and on
                        // multiples of 10 before that. For example, 25 minutes broadcasts at 25,
                        // 20, 10, 5, 4, 3, 2 and 1.
                        if (remaining <= 5 || remaining % 10 == 0)
                        {
                            // Cancellation is checked again on the main thread, because Stop may
                            // run between queueing and executing.
                            MainThread.Run(() => { if (!ct.IsCancellationRequested) ChatNative.Broadcast("Server", $"Server restart in {remaining} minute(s)."); });
                        }
                        try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
                        catch (OperationCanceledException) { return; }
                        remaining--;
                    }

                    bool warnedDefer = false;
                    // The blood moon is polled once a minute after the countdown reaches zero. The
                    // deferral message is broadcast only once.
                    while (bloodMoonAware && IsBloodMoon())
                    {
                        if (ct.IsCancellationRequested) return;
                        if (!warnedDefer) { MainThread.Run(() => { if (!ct.IsCancellationRequested) ChatNative.Broadcast("Server", "Restart deferred until the blood moon ends."); }); warnedDefer = true; }
                        try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
                        catch (OperationCanceledException) { return; }
                    }

                    if (ct.IsCancellationRequested) return;
                    MainThread.Run(() =>
                    {
                        // Each step checks cancellation again, so a Stop that lands after queueing
                        // still prevents the broadcast and the shutdown.
                        if (ct.IsCancellationRequested) return;
                        ChatNative.Broadcast("Server", "Server is restarting now.");
                        if (ct.IsCancellationRequested) return;
                        try { SdtdConsole.Instance.ExecuteSync("shutdown", null); }
                        catch (Exception ex) { Log.Warning("[CylaLix] shutdownba exec failed: " + ex.Message); }
                    });
                }
                catch (Exception ex) { Log.Warning("[CylaLix] ShutdownScheduler: " + ex.Message); }
                finally
                {
                    // Only the schedule that owns _cts clears it. A newer Start that has already
                    // replaced it is left armed.
                    lock (_sync) if (ReferenceEquals(_cts, cts)) _cts = null;
                }
            });
        }

        /// <summary>Cancel a pending countdown. No-op if none.</summary>
        public static void Stop()
        {
            CancellationTokenSource cts;
            lock (_sync) { cts = _cts; _cts = null; }
            // Cancel can throw if the source has been disposed. Stop is a no-op when nothing is
            // armed.
            try { cts?.Cancel(); } catch { }
        }

        // Reads the AIDirector blood-moon flag on the main thread. Catches swallow any engine
        // throw, which counts as no blood moon so the countdown still restarts.
        private static bool IsBloodMoon()
        {
            bool active = false;
            try
            {
                MainThread.Run(delegate
                {
                    // The value is written from the main-thread delegate and read back after
                    // MainThread.Run returns. The result is only current if that call runs
                    // synchronously.
                    try { active = GameManager.Instance.World?.aiDirector?.BloodMoonComponent?.BloodMoonActive == true; }
                    catch { }
                });
            }
            catch { }
            return active;
        }
    }

}
