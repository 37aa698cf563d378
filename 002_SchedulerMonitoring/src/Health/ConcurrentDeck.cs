/*
 * Keeps only the newest Limit values. Each Add enqueues the value and raises an interlocked
 * counter. When the counter passes Limit, Add dequeues the oldest entry and lowers the counter
 * again. Enumeration walks the underlying queue from oldest to newest.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Scheduler.Monitoring.Health
{
    /// <summary>
    ///     A concurrent circular buffer
    /// </summary>
    public class ConcurrentDeck<T> : IConcurrentDeck<T>
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private int _count;

        public ConcurrentDeck(int limit)
        {
            Limit = limit;
        }

        public int Limit { get; }

        public void Add(T value)
        {
            _queue.Enqueue(value);

            // Increment returns the new count. With Limit 3, the fourth Add makes the count 4, so
            // the oldest value is dropped and the count goes back to 3.
            if (Interlocked.Increment(ref _count) <= Limit) return;
            T result;
            _queue.TryDequeue(out result);
            Interlocked.Decrement(ref _count);
        }

        public int Count => _count;

        public IEnumerator<T> GetEnumerator()
        {
            return _queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _queue.GetEnumerator();
        }
    }
}
