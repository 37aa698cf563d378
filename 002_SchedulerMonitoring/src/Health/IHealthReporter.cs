/*
 * Reporter whose reporting is begun by Start and ended by Stop.
 */
namespace Scheduler.Monitoring.Health
{
    public interface IHealthReporter
    {
        void Start();

        void Stop();
    }
}
