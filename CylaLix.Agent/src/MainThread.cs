/*
 * Runs actions on the game's main thread from any thread. CaptureCurrent must first be called on
 * the main thread to record its SynchronizationContext and thread id. Run then executes the action
 * inline when the caller is already on that thread, or sends it synchronously through the captured
 * context when there is one. Otherwise it queues a QueuedAction through Post onto ThreadManager's
 * main-thread task list and blocks until the action runs or its dispatch time expires. Exceptions
 * from the action are rethrown on the caller with their original stack.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace CylaLix.Agent
{
    /// <summary>Runs work on the game's main thread. The main thread's
    /// <see cref="SynchronizationContext"/> and thread id are captured explicitly by a
    /// caller that is on the main thread (<see cref="CaptureCurrent"/>).</summary>
    public static class MainThread
    {
        /// <summary>Captured ONLY from a caller already on the main thread.</summary>
        public static SynchronizationContext Context;

        /// <summary>Protects the check-then-set (not just Context alone) so a second
        /// concurrent caller can't observe a half-initialized Context/owner pair.</summary>
        private static readonly object CaptureLock = new object();

        /// <summary>The managed thread id of the main thread, set by
        /// <see cref="CaptureCurrent"/>.</summary>
        private static int _ownerThreadId;

        /// <summary>Captures the current thread's context and id as the main thread's.
        /// Must be called from the main thread.</summary>
        public static void CaptureCurrent()
        {
            lock (CaptureLock)
            {
                // Both fields are set under CaptureLock so Run reads them as a matching pair; the
                // context may be null, which sends Run down the ThreadManager queue path.
                Context = SynchronizationContext.Current;
                _ownerThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            }
        }

        /// <summary>Fire-and-forget post onto the game's main loop through
        /// <c>ThreadManager.AddSingleTaskMainThread</c>, which runs the callback on the
        /// main thread during the game's update tick.</summary>
        public static void Post(Action action, string taskName = "CylaLix.MainThread")
        {
            if (action == null) return;
            ThreadManager.AddSingleTaskMainThread(
                taskName,
                new ThreadManager.MainThreadTaskFunctionDelegate(_ => action()),
                null);
        }

        /// <summary>Runs an action synchronously on the main thread, waiting at most
        /// 30s for it to be dispatched. Throws <see cref="TimeoutException"/> if it
        /// did not start in time.</summary>
        public static void Run(Action action)
        {
            Run(action, 30000);
        }

        public static void Run(Action action, int dispatchTimeoutMs)
        {
            if (action == null) return;
            // Zero or negative timeouts are rejected up front.
            if (dispatchTimeoutMs <= 0) throw new ArgumentOutOfRangeException("dispatchTimeoutMs");
            SynchronizationContext context;
            int ownerThreadId;
            lock (CaptureLock) { context = Context; ownerThreadId = _ownerThreadId; }
            // Running inline avoids blocking the main thread on work that only it could dispatch.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == ownerThreadId)
            { action(); return; }
            if (context == null)
            {
                // Without a captured thread id the queue path couldn't check which thread
                // dispatched the action, so Run refuses.
                if (ownerThreadId == 0)
                    throw new InvalidOperationException("The game main-thread owner has not been captured.");
                var queued = new QueuedAction(action, ownerThreadId, dispatchTimeoutMs);
                Post(queued.Execute);
                // Blocks the caller until the action finishes or expires without starting, then
                // rethrows any failure.
                queued.Wait();
                return;
            }
            Exception caught = null;
            // Send blocks until the delegate has run on the context's thread, and no timeout
            // applies on this path; the exception is caught inside so it can be rethrown on the
            // caller rather than on the main thread.
            context.Send(_ =>
            {
                try { action(); }
                catch (Exception ex) { caught = ex; }
            }, null);
            // Keeps the action's original stack trace.
            if (caught != null) ExceptionDispatchInfo.Capture(caught).Throw();
        }

        private sealed class QueuedAction
        {
            private readonly int _ownerThreadId;
            private readonly int _dispatchTimeoutMs;
            private Action _action;
            private Exception _failure;
            private bool _started;
            private readonly object _gate = new object();
            private readonly Stopwatch _elapsed = Stopwatch.StartNew();
            /// <summary>
            /// RunContinuationsAsynchronously keeps continuations off the main thread that
            /// completes the task.
            /// </summary>
            private readonly TaskCompletionSource<bool> _completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public QueuedAction(Action action, int ownerThreadId, int dispatchTimeoutMs)
            {
                _action = action;
                _ownerThreadId = ownerThreadId;
                _dispatchTimeoutMs = dispatchTimeoutMs;
            }

            public void Execute()
            {
                Action action;
                lock (_gate)
                {
                    // Already completed means Wait has expired it, so the action is not run.
                    if (_completed.Task.IsCompleted) return;
                    // The timeout counts from construction, so time spent waiting in the game's
                    // queue uses it up; once past it, the action is dropped with a
                    // TimeoutException.
                    if (_elapsed.ElapsedMilliseconds >= _dispatchTimeoutMs)
                    {
                        Expire();
                        return;
                    }
                    action = _action;
                    _action = null;
                    // Taking the action and setting _started in one locked step means Wait can no
                    // longer expire it once it has begun.
                    _started = true;
                }

                Exception failure = null;
                try
                {
                    // Guards against the queue running the task on another thread; the action then
                    // doesn't run and the caller gets this exception.
                    if (System.Threading.Thread.CurrentThread.ManagedThreadId != _ownerThreadId)
                        throw new InvalidOperationException("The native game queue did not dispatch on the captured owner.");
                    action();
                }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    lock (_gate)
                    {
                        _failure = failure;
                        // _failure is written before the task completes, so Wait can read it after
                        // GetResult.
                        _completed.TrySetResult(true);
                    }
                }
            }

            public void Wait()
            {
                // Waits only for the time left: with a 30000ms timeout and 12000ms already
                // elapsed, it waits 18000ms.
                int waitMs = (int)Math.Max(0, _dispatchTimeoutMs - _elapsed.ElapsedMilliseconds);
                if (!_completed.Task.Wait(waitMs))
                {
                    lock (_gate)
                    {
                        // A started action is left to finish; the GetResult below then blocks
                        // until it completes, however long that takes.
                        if (!_started && !_completed.Task.IsCompleted) Expire();
                    }
                }
                _completed.Task.GetAwaiter().GetResult();
                if (_failure != null) ExceptionDispatchInfo.Capture(_failure).Throw();
            }

            private void Expire()
            {
                // Always called under _gate; clearing _action means a late Execute finds the task
                // completed and skips it.
                _action = null;
                _failure = new TimeoutException("Game main-thread dispatch expired before the action started.");
                _completed.TrySetResult(true);
            }
        }
    }
}
