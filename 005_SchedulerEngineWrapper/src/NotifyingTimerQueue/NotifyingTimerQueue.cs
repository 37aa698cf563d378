using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Monitoring.Util;

namespace Scheduler.EngineWrapper.NotifyingTimerQueue
{
    /// <summary>
    /// A queue where enqueue, dequeue, peek and listen to timeouts is available
    /// </summary>
    public class NotifyingTimerQueue<T> : INotifyingTimerQueue<T>
    {
        private readonly Action<T> _onTimeout;
        private readonly List<NotifyingTimerQueueItem<T>> _queue;
        private readonly object _queueLock = new object();

        public NotifyingTimerQueue(Action<T> onTimeout)
        {
            _onTimeout = onTimeout;
            _queue = new List<NotifyingTimerQueueItem<T>>();
        }

        public int Count
        {
            get
            {
                lock (_queueLock)
                {
                    return _queue.Count;
                }
            }
        }

        /// <summary>
        /// Add item last in queue
        /// </summary>
        /// <param name="item">The item to be added to queue</param>
        /// <param name="itemLifeSpan">When the life span of the item is up it will timeout and be removed from the queue. A timeout event will then be raised.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "NotifyingTimerQueueItem is disposed when it is dequeued")]
        public void Enqueue(T item, TimeSpan itemLifeSpan)
        {
            lock (_queueLock)
            {
                // Each item starts its own timer at once; its life span counts from enqueue, not
                // from reaching the head.
                var queueItem = new NotifyingTimerQueueItem<T>(item, itemLifeSpan, TimedOut);
                _queue.Add(queueItem);
            }
        }

        /// <summary>
        /// Get first item in queue and remove it
        /// </summary>
        /// <returns>Item, if queue is empty a default item is returned</returns>
        public T Dequeue()
        {
            //Timeout is evaluated inside lock, so when dequeueing an item there's no risk
            //that an item is dequeued at the same instant as a timeout happens
            NotifyingTimerQueueItem<T> item;
            lock (_queueLock)
            {
                // For value types the default is indistinguishable from a real item, so check
                // Count when that matters.
                if (_queue.Count == 0)
                {
                    return default(T);
                }
                item = _queue[0];
                _queue.RemoveAt(0);
            }

            // Cancelled outside the lock; if the timer already fired, TimedOut finds the item gone
            // and does nothing.
            item.CancelTimeout();
            return item.Item;
        }

        /// <summary>
        /// Get first item in queue, but don't remove it
        /// </summary>
        /// <returns>Item, if queue is empty a default item is returned</returns>
        public T Peek()
        {
            lock (_queueLock)
            {
                return _queue.Count > 0 ? _queue[0].Item : default(T);
            }
        }

        /// <summary>
        /// Action executed by timeout
        /// </summary>
        /// <param name="item">The item that should be timed out</param>
        private void TimedOut(NotifyingTimerQueueItem<T> item)
        {
            bool removedFromQueue;
            lock (_queueLock)
            {
                // Removal under the lock decides the race with Dequeue: only the side that removes
                // the item acts on it.
                removedFromQueue = _queue.Remove(item);
            }
            if (removedFromQueue)
            {
                item.Dispose();
                // The callback runs outside the lock, so it may enqueue or dequeue without
                // deadlocking.
                _onTimeout.Invoke(item.Item);
            }
        }

        public class NotifyingTimerQueueItem<T2> : IDisposable
        {
            public T2 Item { get; }

            private readonly CancellationTokenSource _timeOutCancellation;
            private readonly Action<NotifyingTimerQueueItem<T2>> _timeoutCallback;

            private bool _disposed;

            public NotifyingTimerQueueItem(T2 item, TimeSpan lifeSpan, Action<NotifyingTimerQueueItem<T2>> timeoutCallback)
            {
                Item = item;
                _timeoutCallback = timeoutCallback;
                _timeOutCancellation = new CancellationTokenSource();
                //Timer starting right away
                TaskUtil.RunShort(async () =>
                {
                    try
                    {
                        //Throws an exception if cancelled. The purpose is to avoid that a delay is kept running when the queue item is dequeued,
                        //and this is a lazy solution which avoids keeping track of delays - since all that needs doing is to cancel the cancellation token.
                        await Task.Delay(lifeSpan, _timeOutCancellation.Token); 
                        // The callback may run after the item was dequeued only if cancellation
                        // came too late; TimedOut handles that by the failed removal.
                        _timeoutCallback?.Invoke(this);
                    }
                    catch(Exception)
                    {
                        // ignored
                    }                    
                });
            }

            public void CancelTimeout()
            {
                try
                {
                    // Swallowed because the source may already be disposed after a timeout.
                    _timeOutCancellation.Cancel();
                }
                catch(Exception)
                {
                    //Ignored
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                if (_disposed)
                {
                    return;
                }

                if (!disposing)
                {
                    return;
                }
                _disposed = true;

                _timeOutCancellation.Dispose();
            }
        }
    }
}
