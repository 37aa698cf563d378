/*
 * Declares a start and stop pair for performance logging, with no arguments or results.
 */
namespace Proxy.Monitoring
{
    public interface IPerformanceLogger
    {
        void Start();
        void Stop();
    }
}
