/*
 * Gives access to the log manager and log master, and creates loggers for a facility named by a
 * type or by a string.
 */
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;

namespace Scheduler.Monitoring.Logging
{
    public interface ILogSource
    {
        IQSLogManager LogManager { get; }
        ILogMaster LogMaster { get; }

        IQSLog GetLogger(Facility facility, System.Type declaringType);

        IQSLog GetLogger(Facility facility, string logName);
    }
}
