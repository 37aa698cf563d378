/*
 * Facilities for trace log entries, each with an explicit value from 0 to 7.
 */
namespace Scheduler.Monitoring.Logging
{
    public enum TraceLogFacility
    {
        RepositoryCommunication = 0,
        HealthReport = 1,

        EntityEvents = 2,
        SlaveManagement = 3,
        ScheduledTriggers = 4,
        ChainTriggers = 5,
        Tasks = 6,
        Executions = 7
    }
}
