/*
 * Shared service state plus a check that throws unless it is Running.
 */
using Scheduler.Domain.Model;

namespace Scheduler.Core
{
    public interface IHealthCheckProvider
    {
        void Execute();

        ServiceStateEnum SchedulerServiceState { get; set; }
    }
}
