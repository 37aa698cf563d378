/*
 * Starts and stops CPU load sampling and exposes the latest reading.
 */
namespace Scheduler.Slave.Master
{
    public interface ILoadBalanceHelper
    {
        void Start();

        void Stop();

        int CurrentLoad { get; }
    }
}
