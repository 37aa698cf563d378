/*
 * Exposes health metrics grouped in two levels, first by type and then by key. The indexer returns
 * the HealthMetrics for one type and key pair.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Scheduler.Monitoring.Health
{
    public interface IHealthCollector
    {
        ConcurrentDictionary<string, ConcurrentDictionary<string, HealthMetrics>> Metrics { get; }

        [SuppressMessage("Microsoft.Design", "CA1023:IndexersShouldNotBeMultidimensional",
            Justification = "I really do want them to in this case!")]
        HealthMetrics this[string type, string key] { get; }
    }
}
