/*
 * Holds health metrics in nested concurrent dictionaries, keyed first by type and then by key;
 * reporters read the whole tree through Metrics.
 */
using System.Collections.Concurrent;
using Scheduler.Monitoring.Health;

namespace Scheduler.Master.Util
{
    public class HealthCollector : IHealthCollector
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, HealthMetrics>> _metrics;

        public HealthCollector()
        {
            _metrics = new ConcurrentDictionary<string, ConcurrentDictionary<string, HealthMetrics>>();
        }

        public ConcurrentDictionary<string, ConcurrentDictionary<string, HealthMetrics>> Metrics
        {
            get { return _metrics; }
        }

        public HealthMetrics this[string type, string key]
        {
            get
            {
                // Creates the inner dictionary and the HealthMetrics on first use, so this indexer
                // never returns null and repeated calls share one instance.
                return _metrics
                    .GetOrAdd(type, _ => new ConcurrentDictionary<string, HealthMetrics>())
                    .GetOrAdd(key, _ => new HealthMetrics());
            }
        }
    }
}
