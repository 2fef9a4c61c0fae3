using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>
    /// Marshal a Unity-touching action onto the game's main thread, waiting for it to finish.
    /// Agent handlers run on worker threads and must not call into Unity directly; everything
    /// that talks to GameManager.Instance.World belongs here.
    /// </summary>
    public static class MainThread
    {
        /// <summary>The synchronization context captured from the game main thread during boot.</summary>
        public static SynchronizationContext Context;

        private static readonly object CaptureLock = new object();
        /// <summary>
        /// The value 0 means nothing has been captured yet; Run relies on this, since managed
        /// thread ids are never 0.
        /// </summary>
        private static int _ownerThreadId;

        /// <summary>
        /// Capture the current thread's synchronization context as the game's main thread.
        /// </summary>
        public static void CaptureCurrent()
        {
            lock (CaptureLock)
            {
                Context = SynchronizationContext.Current;
                _ownerThreadId = Thread.CurrentThread.ManagedThreadId;
            }
        }

        /// <summary>
        /// Run the action on the game's main thread and block the caller until it completes.
        /// If already on the owner thread, runs immediately.
        /// </summary>
        /// <param name="action">The action to run on the main thread.</param>
        public static void Run(Action action)
        {
            Run(action, 30000);
        }

        /// <summary>Enqueue one bounded action on the native owner queue without blocking its caller.</summary>
        public static void Post(Action action, string taskName = "CylaLix.MainThread")
        {
            if (action == null) return;
            // Fire-and-forget: any exception from the action happens on the main thread, and the
            // caller never sees it.
            ThreadManager.AddSingleTaskMainThread(taskName, delegate(object taskObject)
            {
                action();
            }, null);
        }

        /// <summary>
        /// Run the action on the game's main thread and block the caller until it completes.
        /// If already on the owner thread, runs immediately. Throws <see cref="TimeoutException"/>
        /// when the native queue does not start the action within the supplied dispatch budget.
        /// </summary>
        /// <param name="action">The action to run on the main thread.</param>
        /// <param name="dispatchTimeoutMs">Maximum wait (ms) before the dispatch is treated as failed.</param>
        public static void Run(Action action, int dispatchTimeoutMs)
        {
            if (action == null) return;
            if (dispatchTimeoutMs <= 0) throw new ArgumentOutOfRangeException("dispatchTimeoutMs");

            SynchronizationContext context;
            int ownerThreadId;
            lock (CaptureLock)
            {
                context = Context;
                ownerThreadId = _ownerThreadId;
            }

            // Running inline on the owner thread avoids a deadlock, because waiting on that thread
            // for its own queue would never finish.
            if (Thread.CurrentThread.ManagedThreadId == ownerThreadId)
            {
                action();
                return;
            }

            if (context == null)
            {
                if (ownerThreadId == 0)
                    throw new InvalidOperationException("The game main-thread owner has not been captured.");

                // Without a captured context, queue on the game's main-thread task queue and wait with a bounded timeout.
                QueuedAction queued = new QueuedAction(action, ownerThreadId, dispatchTimeoutMs);
                // The QueuedAction's Execute is what gets queued, and the wait below is what
                // enforces the timeout.
                Post(queued.Execute);
                queued.Wait();
                return;
            }

            Exception caught = null;
            // Send blocks the caller with no timeout, so the dispatch budget does not apply on
            // this path.
            context.Send(delegate(object _)
            {
                // The exception is captured inside the callback and rethrown on the caller, so it
                // keeps its original stack trace.
                try { action(); }
                catch (Exception ex) { caught = ex; }
            }, null);

            if (caught != null) ExceptionDispatchInfo.Capture(caught).Throw();
        }

        /// <summary>
        /// Whichever side takes _gate first decides the outcome: the main thread starting the
        /// action, or the waiter expiring it. This means an action runs at most once and never
        /// after its timeout has been reported.
        /// </summary>
        private sealed class QueuedAction
        {
            private readonly int _ownerThreadId;
            private readonly int _dispatchTimeoutMs;
            private readonly object _gate = new object();
            private readonly Stopwatch _elapsed = Stopwatch.StartNew();
            private readonly TaskCompletionSource<bool> _completed =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            private Action _action;
            private Exception _failure;
            private bool _started;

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
                    if (_completed.Task.IsCompleted) return;
                    // A queued item that reaches the front of the queue too late is dropped
                    // instead of being run.
                    if (_elapsed.ElapsedMilliseconds >= _dispatchTimeoutMs)
                    {
                        Expire();
                        return;
                    }

                    action = _action;
                    // The action is cleared so it cannot run a second time.
                    _action = null;
                    _started = true;
                }

                Exception failure = null;
                try
                {
                    if (Thread.CurrentThread.ManagedThreadId != _ownerThreadId)
                        throw new InvalidOperationException("The native game queue did not dispatch on the captured owner.");
                    action();
                }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    lock (_gate)
                    {
                        _failure = failure;
                        _completed.TrySetResult(true);
                    }
                }
            }

            public void Wait()
            {
                int remaining = (int)Math.Max(0L, _dispatchTimeoutMs - _elapsed.ElapsedMilliseconds);
                // Only the time still left of the budget is waited. The 30000 ms default counts
                // from when the item was created.
                if (!_completed.Task.Wait(remaining))
                {
                    lock (_gate)
                    {
                        // Once the action has started, the waiter does not expire it and keeps
                        // blocking until it finishes, even past the budget.
                        if (!_started && !_completed.Task.IsCompleted) Expire();
                    }
                }

                // This cannot block forever: by now the task was completed by Execute, by Expire,
                // or by a run that has already started.
                _completed.Task.GetAwaiter().GetResult();
                // _failure is written under the gate before the task completes, so reading it
                // after the wait sees its final value.
                if (_failure != null) ExceptionDispatchInfo.Capture(_failure).Throw();
            }

            private void Expire()
            {
                _action = null;
                _failure = new TimeoutException("Game main-thread dispatch expired before the action started.");
                _completed.TrySetResult(true);
            }
        }
    }
}
