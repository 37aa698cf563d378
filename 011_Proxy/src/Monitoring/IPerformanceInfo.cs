/*
 * Declares read and write access to the counters listed in ProxyPerformanceCounter: change a
 * counter by one or by a given int, set it outright, or read it back as a long.
 */
namespace Proxy.Monitoring
{
    public interface IPerformanceInfo
    {
        void IncrementCounter(ProxyPerformanceCounter counter);
        void DecrementCounter(ProxyPerformanceCounter counter);
        void IncrementCounterBy(ProxyPerformanceCounter counter, int number);
        void DecrementCounterBy(ProxyPerformanceCounter counter, int number);
        long GetValue(ProxyPerformanceCounter counter);
        void SetCounter(ProxyPerformanceCounter counter, int number);
    }
}
