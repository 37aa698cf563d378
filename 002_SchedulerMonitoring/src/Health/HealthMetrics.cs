/*
 * Collects named health figures in two shared dictionaries. One holds plain long counters changed
 * by Increment, Decrement, Set, SetMax and SetMin. The other holds per-label AverageContainer
 * objects fed by AppendAverage. Labels are created on first use, and the read properties return
 * new dictionary snapshots rather than live views.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Scheduler.Monitoring.Health
{
    public class HealthMetrics
    {
        private readonly ConcurrentDictionary<string, AverageContainer> _averages =
            new ConcurrentDictionary<string, AverageContainer>();

        private readonly ConcurrentDictionary<string, long> _values = new ConcurrentDictionary<string, long>();

        public IDictionary<string, double> Averages => _averages.ToDictionary(x => x.Key, x => x.Value.Average);

        public IDictionary<string, double> RecentAverages
            => _averages.ToDictionary(x => x.Key, x => x.Value.RecentAverage);

        public IDictionary<string, long> Values => _values.ToDictionary(x => x.Key, x => x.Value);

        public void AppendAverage(string label, long value)
        {
            // The container for a label is created on the first call and reused on later calls.
            _averages.GetOrAdd(label, _ => new AverageContainer()).Append(value);
        }

        public void Increment(string label, long value = 1)
        {
            _values.AddOrUpdate(label, _ => value, (_, previousValue) => previousValue + value);
        }

        public void Decrement(string label, long value = 1)
        {
            // A label that is missing when this is called starts at the negated amount, so
            // Decrement("x", 2) on a new label stores -2.
            _values.AddOrUpdate(label, _ => -value, (_, previousValue) => previousValue - value);
        }

        public void Set(string label, long value)
        {
            _values.AddOrUpdate(label, _ => value, (_, previousValue) => value);
        }

        public void SetMax(string label, long value)
        {
            // The first value for a label is stored as given; later calls keep the larger of old
            // and new, so 5 then 3 leaves 5.
            _values.AddOrUpdate(label, _ => value, (_, previousValue) => Math.Max(previousValue, value));
        }

        public void SetMin(string label, long value)
        {
            _values.AddOrUpdate(label, _ => value, (_, previousValue) => Math.Min(previousValue, value));
        }

        public class AverageContainer
        {
            /// <summary>
            /// Holds only the latest 100 appended values, which are all that RecentAverage uses.
            /// </summary>
            private readonly IConcurrentDeck<long> _durations = new ConcurrentDeck<long>(100);

            private long _totalDuration;
            private int _count;

            /// <summary>
            /// Mean over every value ever appended, or 0 before the first one; values 10 and 20
            /// give 15.
            /// </summary>
            public double Average => _count > 0 ? ((double) _totalDuration / _count) : 0;

            public double RecentAverage
            {
                get
                {
                    var durations = _durations.ToList();
                    return !durations.Any() ? 0 : (durations.Sum() / (double) durations.Count);
                }
            }

            public void Append(long duration)
            {
                _durations.Add(duration);
                System.Threading.Interlocked.Add(ref _totalDuration, duration);
                System.Threading.Interlocked.Increment(ref _count);
            }
        }
    }
}
