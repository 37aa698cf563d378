/*
 * Sets up logging and changes its level from the scheduler's verbosity setting.
 */
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging
{
    public interface ILogController
    {
        void InitLogging();
        
        void SetLogLevel(SchedulerServiceSettingsLogVerbosity logVerbosity);
    }
}
