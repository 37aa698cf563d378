/*
 * Keeps each counter's running value in an array, changes it atomically, and passes every change
 * to the counter pool as a delta, so the pool moves with the in-memory value.
 */
using System;
using System.Threading;
using Garvovex.Sense.Common.Ioc.Attributes;

namespace Proxy.Monitoring
{
    /// <summary>
    /// The proxy's counters, kept in memory and passed on to the counter pool.
    /// </summary>
    [IoCSingleton]
    public class PerformanceInfo : IPerformanceInfo
    {
        /// <summary>
        /// One slot per enum member, indexed by (int)counter, so the enum's values must run from 0
        /// without gaps.
        /// </summary>
        private readonly long[] _values = new long[Enum.GetValues(typeof(ProxyPerformanceCounter)).Length];
        private readonly IProxyPerformanceCounterPool _counterPool;

        public PerformanceInfo(IProxyPerformanceCounterPool counterPool)
        {
            _counterPool = counterPool;
        }

        public void IncrementCounter(ProxyPerformanceCounter counter) => IncrementCounterBy(counter, 1);

        public void DecrementCounter(ProxyPerformanceCounter counter) => IncrementCounterBy(counter, -1);

        public void IncrementCounterBy(ProxyPerformanceCounter counter, int number)
        {
            // Atomic add, so concurrent increments are not lost; the pool receives the same delta.
            Interlocked.Add(ref _values[(int)counter], number);
            _counterPool.UpdateCounterWith(counter, number);
        }

        public void DecrementCounterBy(ProxyPerformanceCounter counter, int number) => IncrementCounterBy(counter, -number);

        public long GetValue(ProxyPerformanceCounter counter) => Interlocked.Read(ref _values[(int)counter]);

        public void SetCounter(ProxyPerformanceCounter counter, int number)
        {
            // Exchange returns the old value so the pool gets the difference: previous 10, new 7
            // passes -3.
            var previous = Interlocked.Exchange(ref _values[(int)counter], number);
            _counterPool.UpdateCounterWith(counter, (int)(number - previous));
        }
    }
}
