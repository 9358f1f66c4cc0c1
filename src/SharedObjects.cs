/*
 * Provides async coordination primitives. AsyncLock is a first-in-first-out lock: each Lock call
 * waits for every scope queued before it, and disposing a scope lets the next one run.
 * AsyncConditionalVariable releases such a lock while waiting for NotifyAll and then takes it
 * again. DisposableContainer lets the scope held behind one IDisposable be swapped for a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BulletTime
{
    internal class DisposableContainer : IDisposable
    {
        public IDisposable DisposableItem;

        public DisposableContainer(IDisposable disposableItem)
        {
            DisposableItem = disposableItem;
        }

        public void Dispose()
        {
            DisposableItem?.Dispose();
        }
    }

    public class AsyncLock
    {
        private readonly Queue<LockScope> _queue = new Queue<LockScope>();
        private readonly object _sync = new object();

        public async Task<IDisposable> Lock()
        {
            var scope = new LockScope(this);

            Task[] waitTasks;

            lock (_sync)
            {
                // Snapshots the earlier scopes' tasks. Waiting for all of them gives order: if A
                // holds the lock, B waits on [A] and C on [A, B].
                waitTasks = (_queue.Select(x => x.Task)).ToArray();
                _queue.Enqueue(scope);
            }

            await Task.WhenAll(waitTasks);

            // Records the acquired scope where AsyncConditionalVariable.Wait can find and replace
            // it.
            CurrentScope = new DisposableContainer(scope);
            return CurrentScope;
        }

        private void Release()
        {
            lock (_sync)
            {
                _queue.Dequeue();
            }
        }

        internal DisposableContainer CurrentScope;

        #region Nested Types

        internal class LockScope : IDisposable
        {
            private readonly AsyncLock _queue;
            private readonly TaskCompletionSource<IDisposable> _wait;
            private int _isDisposed;

            public Task Task => _wait.Task;

            public LockScope(AsyncLock queue)
            {
                _queue = queue;
                _wait = new TaskCompletionSource<IDisposable>(this);
            }

            public void Dispose()
            {
                // Makes Dispose idempotent, so a second call cannot dequeue another caller's
                // scope.
                if (System.Threading.Interlocked.Exchange(ref _isDisposed, 1) == 1) return;
                _wait.SetResult(this);
                _queue.Release();
            }
        }
        #endregion
    }

    public class AsyncConditionalVariable
    {
        private readonly List<TaskCompletionSource<object>> _signals = new List<TaskCompletionSource<object>>();

        /// <summary>
        /// The caller must hold asyncLock, taken through Lock. Each loop turn registers a signal
        /// before releasing the lock, so a NotifyAll after the release is not missed. It then
        /// awaits the signal and takes the lock again into the same container, so the caller's
        /// disposable releases the new scope.
        /// </summary>
        public async Task Wait(AsyncLock asyncLock, Func<bool> condition)
        {
            var scopeContainer = asyncLock.CurrentScope;
            while (!condition())
            {
                var signal = new TaskCompletionSource<object>();

                lock (_signals)
                {
                    _signals.Add(signal);
                }

                scopeContainer.Dispose();
                await signal.Task;
                scopeContainer.DisposableItem = await asyncLock.Lock();
            }
        }

        /// <summary>
        /// Wakes only the waiters registered so far; a waiter that registers later needs another
        /// NotifyAll.
        /// </summary>
        public void NotifyAll()
        {
            TaskCompletionSource<object>[] waitingTasks;
            lock (_signals)
            {
                waitingTasks = _signals.ToArray();
                _signals.Clear();
            }

            foreach (var waitingTask in waitingTasks)
            {
                waitingTask.TrySetResult(null);
            }
        }
    }
}
