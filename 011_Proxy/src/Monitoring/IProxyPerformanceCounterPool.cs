/*
 * Declares creating and removing a set of counters, and pushing an int value to one
 * ProxyPerformanceCounter.
 */
namespace Proxy.Monitoring
{
    public interface IProxyPerformanceCounterPool
    {
        void CreatePerformanceCounters();
        void RemovePerformanceCounters();
        void UpdateCounterWith(ProxyPerformanceCounter counter, int number);
    }
}
