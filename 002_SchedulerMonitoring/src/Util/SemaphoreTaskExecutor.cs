/*
 * Runs asynchronous work with a cap on how many pieces execute at once. Each call wraps its
 * factory in an Entry that waits for an AsyncSemaphore permit, joins a shared list of executing
 * entries, runs, gives the permit back and then completes the caller's task with the result,
 * failure or cancellation. The cancellation token only affects work still waiting for a permit;
 * once running, the factory never sees the token. Counts and a snapshot of the executing entries
 * are exposed for monitoring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public class SemaphoreTaskExecutor : ISemaphoreTaskExecutor
    {
        private readonly AsyncSemaphore _semaphore;
        /// <summary>
        /// Counts factories currently inside their invocation; changed with Interlocked because
        /// entries finish on different threads.
        /// </summary>
        private int _executingCount;
        private readonly List<IEntry> _executingEntries = new List<IEntry>();

        public SemaphoreTaskExecutor(int concurrentTaskCount)
        {
            _semaphore = new AsyncSemaphore(concurrentTaskCount);
        }

        public int WaitingCount
        {
            get
            {
                return _semaphore.WaitingCount;
            }
        }

        public int FreeCount
        {
            get
            {
                return _semaphore.FreeCount;
            }
        }

        public int ExecutingCount
        {
            get
            {
                return _executingCount;
            }
        }

        public List<IEntry> ExecutingEntries
        {
            get
            {
                lock (_executingEntries)
                {
                    // Returns a copy taken under the list lock, so callers can iterate while
                    // entries come and go.
                    return _executingEntries.ToList();
                }
            }
        }

        public Task Execute(Func<Task> taskFactory, CancellationToken cancellationToken, string label = null)
        {
            return Execute<object>(async () => { await taskFactory(); return null; }, cancellationToken, label);
        }

        public Task<T> Execute<T>(Func<Task<T>> taskFactory, CancellationToken cancellationToken, string label = null)
        {
            // The counter wraps only the factory call, so an entry rejected after a late
            // cancellation never counts as executing, though it briefly appears in the entry list.
            var taskEntry = new Entry<T>(async () =>
            {
                try
                {
                    Interlocked.Increment(ref _executingCount);
                    return await taskFactory();
                }
                finally
                {
                    Interlocked.Decrement(ref _executingCount);
                }
            }, label);
            taskEntry.SubmitTo(_semaphore, cancellationToken, _executingEntries);
            return taskEntry.CompletionTask;
        }

        private class Entry<T> : IEntry
        {
            private readonly Func<Task<T>> _taskFactory;
            private readonly TaskCompletionSource<T> _completionSource = new TaskCompletionSource<T>();
            private DateTime? _submissionTime;
            private DateTime? _executionStartTime;
            private DateTime? _executionStopTime;
            private bool _active;
            private bool _cancelled;
            private T _result;
            private readonly object _lock = new object();

            public Entry(Func<Task<T>> taskFactory, string label)
            {
                _taskFactory = taskFactory;
                Label = label;
            }

            public string Label { get; }

            /// <summary>
            /// Set in SubmitTo before the entry can join the executing list, so listed entries
            /// always have a value here.
            /// </summary>
            public DateTime SubmissionStartTime
            {
                get
                {
                    lock (_lock)
                    {
                        return _submissionTime.Value;
                    }
                }
            }

            public DateTime? ExecutionStartTime
            {
                get
                {
                    lock (_lock)
                    {
                        return _executionStartTime;
                    }
                }
            }

            /// <summary>
            /// Zero before start, growing with the current local time while running, fixed once
            /// released.
            /// </summary>
            public TimeSpan ExecutionDuration
            {
                get
                {
                    lock (_lock)
                    {
                        var endTime = _executionStopTime ?? DateTime.Now;
                        return _executionStartTime == null ? TimeSpan.Zero : endTime - _executionStartTime.Value;
                    }
                }
            }

            public Task<T> CompletionTask
            {
                get { return _completionSource.Task; }
            }

            /// <summary>
            /// Registering on an already cancelled token runs Cancel at once. A cancelled entry
            /// still keeps its place in the semaphore queue: when its permit arrives, Activate
            /// fails and the permit is released straight back.
            /// </summary>
            public void SubmitTo(AsyncSemaphore semaphore, CancellationToken cancellationToken, List<IEntry> executingEntries)
            {
                _submissionTime = DateTime.Now;
                var registration = cancellationToken.Register(Cancel);
                var waitTask = semaphore.WaitAsync();
                // Runs in the background, so SubmitTo returns before the permit is granted.
                TaskUtil.RunShort(async () =>
                {
                    await waitTask;
                    try
                    {
                        lock (executingEntries)
                        {
                            executingEntries.Add(this);
                        }
                        lock (_lock)
                        {
                            _executionStartTime = DateTime.Now;
                        }
                        // Activate and Cancel share the lock, so exactly one wins: either the
                        // factory runs, or the caller's task was already cancelled.
                        if (!Activate())
                        {
                            Release(semaphore, executingEntries);
                            return;
                        }
                        _result = await _taskFactory.Invoke();
                        // The permit and list slot are freed before the caller's task completes,
                        // so that task's continuations already see the freed slot.
                        Release(semaphore, executingEntries);
                        _completionSource.SetResult(_result);
                    }
                    catch (TaskCanceledException)
                    {
                        Release(semaphore, executingEntries);
                        _completionSource.SetCanceled();
                    }
                    catch (OperationCanceledException)
                    {
                        Release(semaphore, executingEntries);
                        _completionSource.SetCanceled();
                    }
                    catch (Exception ex)
                    {
                        Release(semaphore, executingEntries);
                        _completionSource.SetException(ex);
                    }
                    finally
                    {
                        // Dropping the registration on every path stops a later token cancellation
                        // from reaching Cancel.
                        registration.Dispose();
                    }
                });
            }

            /// <summary>
            /// The permit is released first, which may resume the next waiter; only then is the
            /// stop time stamped and the entry removed from the list.
            /// </summary>
            private void Release(AsyncSemaphore semaphore, List<IEntry> executingEntries)
            {
                semaphore.Release();
                lock (_lock)
                {
                    _executionStopTime = DateTime.Now;
                }
                lock (executingEntries)
                {
                    executingEntries.Remove(this);
                }
            }

            private bool Activate()
            {
                lock (_lock)
                {
                    if (_cancelled)
                    {
                        return false;
                    }
                    _active = true;
                    return true;
                }
            }

            /// <summary>
            /// Once the factory has started, cancellation is ignored and the entry runs to the end.
            /// </summary>
            private void Cancel()
            {
                lock (_lock)
                {
                    if (_active)
                    {
                        return;
                    }
                    _cancelled = true;
                }
                _completionSource.SetCanceled();
            }
        }

        /// <summary>
        /// Read-only view of an entry, exposed through ExecutingEntries.
        /// </summary>
        public interface IEntry
        {
            string Label { get; }
            DateTime SubmissionStartTime { get; }
            DateTime? ExecutionStartTime { get; }
            TimeSpan ExecutionDuration { get; }
        }
    }
}
