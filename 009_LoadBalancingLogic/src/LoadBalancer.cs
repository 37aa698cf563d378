/*
 * Reorders a request's engine list into a rotating order, or narrows it to one engine per app.
 * PrioritizeEngines normalizes the input and then dispatches to one of two paths. The round-robin
 * path keeps a rotation offset for each distinct engine set. The sticky path remembers one engine
 * per app name and uses round robin to pick it on first use or when it is no longer offered. Both
 * dictionaries persist across calls on the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace LoadBalancingLogic
{
    public class LoadBalancer
    {
        /// <summary>
        /// Next starting index into the alphabetically sorted engines, keyed by the engine set.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _roundRobinDecisions =
            new ConcurrentDictionary<string, int>();

        private readonly ConcurrentDictionary<string, Uri> _stickyAppDecisions = new ConcurrentDictionary<string, Uri>();

        public LoadBalancingData PrioritizeEngines(LoadBalancingData data, bool stickyLoadBalancing = false)
        {
            data = data ?? new LoadBalancingData()
            {
                GarvovexSenseEngines = new List<Uri>()
            };
            // Replaces a null list so the count check below cannot throw.
            data.GarvovexSenseEngines = data.GarvovexSenseEngines == null || data.GarvovexSenseEngines.Count == 0 ?
                new List<Uri>() : data.GarvovexSenseEngines;

            if (data.GarvovexSenseEngines.Count <= 1)
                return data;

            // The app name "__hub" always gets round robin, even when sticky balancing is
            // requested.
            return data.AppName == "__hub" || !stickyLoadBalancing
                ? RoundRobinLoadBalancing(data)
                : StickyLoadBalancing(data);
        }

        private LoadBalancingData RoundRobinLoadBalancing(LoadBalancingData data)
        {
            // Sorting first makes the same set share one counter whatever its order; for example,
            // [b, a] and [a, b] both give the key of a followed by b.
            var engineSetKey = data.GarvovexSenseEngines
                .OrderBy(engine => engine.OriginalString)
                .Aggregate(string.Empty, (current, engineUri) => current + engineUri?.ToString());
            _roundRobinDecisions.TryAdd(engineSetKey, 0);
            var offset = 0;
            _roundRobinDecisions.TryGetValue(engineSetKey, out offset);
            const int nrSkips = 1;
            data.GarvovexSenseEngines = OrderEngines(data.GarvovexSenseEngines, offset).ToList();
            var readOffset = offset;
            offset = offset + nrSkips;
            // Wraps to zero: with 3 engines, offset 2 becomes 3 and then 0.
            offset = offset >= data.GarvovexSenseEngines.Count ? 0 : offset;
            // Stores the advanced offset only if no other call changed it since the read;
            // otherwise that other call's value stays.
            _roundRobinDecisions.TryUpdate(engineSetKey, offset, readOffset);
            return data;
        }

        private LoadBalancingData StickyLoadBalancing(LoadBalancingData data)
        {
            Uri engine;
            if (!_stickyAppDecisions.TryGetValue(data.AppName, out engine))
            {
                // A new app takes the first engine of the current rotation, which also advances
                // the shared counter.
                data.GarvovexSenseEngines = new List<Uri>{RoundRobinLoadBalancing(data).GarvovexSenseEngines.First()};
                _stickyAppDecisions.TryAdd(data.AppName, data.GarvovexSenseEngines.First());

                return data;
            }

            // The remembered engine is no longer offered, so a fresh one is chosen and replaces
            // it.
            if (data.GarvovexSenseEngines.Contains(engine) == false)
            {
                data.GarvovexSenseEngines = new List<Uri> {RoundRobinLoadBalancing(data).GarvovexSenseEngines.First()};
                _stickyAppDecisions.TryUpdate(data.AppName, data.GarvovexSenseEngines.First(), engine);

                return data;
            }

            data.GarvovexSenseEngines = new List<Uri> {engine};
            return data;
        }

        private IEnumerable<Uri> OrderEngines(IEnumerable<Uri> engines, int firstAlphabeticalIndex)
        {
            var engineOrder = engines.OrderBy(engine => engine.OriginalString).ToArray();
            var prioritizedEngines = new Uri[engineOrder.Length];
            var resultIndex = 0;
            while (resultIndex < prioritizedEngines.Length)
            {
                // Wraps the index, so a start of 1 over sorted [a, b, c] yields [b, c, a].
                firstAlphabeticalIndex = firstAlphabeticalIndex >= engineOrder.Length ? 0 : firstAlphabeticalIndex;
                prioritizedEngines[resultIndex] = engineOrder[firstAlphabeticalIndex];
                resultIndex++;
                firstAlphabeticalIndex++;
            }
            return prioritizedEngines;
        }
    }
}
