/*
 * Counting semaphore whose waits are tasks rather than blocked threads. WaitAsync takes a permit
 * when one is free and otherwise queues a completion source. Release hands its permit straight to
 * the oldest queued waiter, so waiters are served first in, first out and the free count rises
 * only when nobody waits.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public class AsyncSemaphore
    {
        private readonly Queue<TaskCompletionSource<bool>> _waiters = new Queue<TaskCompletionSource<bool>>();
        private int _currentCount;

        public AsyncSemaphore(int initialCount)
        {
            if (initialCount < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(initialCount));
            }
            _currentCount = initialCount;
        }

        public int WaitingCount
        {
            get
            {
                lock (_waiters)
                {
                    return _waiters.Count;
                }
            }
        }

        public int FreeCount
        {
            get
            {
                lock (_waiters)
                {
                    return _currentCount;
                }
            }
        }

        public Task WaitAsync()
        {
            lock (_waiters)
            {
                if (_currentCount > 0)
                {
                    --_currentCount;
                    // Every immediate acquisition returns this one shared completed task.
                    return _completed;
                }
                var waiter = new TaskCompletionSource<bool>();
                _waiters.Enqueue(waiter);
                return waiter.Task;
            }
        }

        private static readonly Task _completed = Task.FromResult(true);

        /// <summary>
        /// No upper bound is checked: releasing more times than acquired raises the free count
        /// above its initial value.
        /// </summary>
        public void Release()
        {
            TaskCompletionSource<bool> toRelease = null;
            lock (_waiters)
            {
                if (_waiters.Count > 0)
                    toRelease = _waiters.Dequeue();
                else
                    ++_currentCount;
            }
            // The waiter is completed after the lock is left, since its continuations may run
            // synchronously inside SetResult.
            if (toRelease != null)
            {
                toRelease.SetResult(true);
            }
        }
    }
}
