/*
 * Hands out loggers from the injected log manager. Loggers requested by facility and declaring
 * type are cached, so repeated requests return the same instance. Requests by name go straight to
 * the manager every time.
 */
using System;
using System.Collections.Concurrent;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;

namespace Scheduler.Monitoring.Logging
{
    public class LogSource : ILogSource
    {
        private readonly ConcurrentDictionary<Tuple<Facility,Type>, IQSLog> _loggerCache 
            = new ConcurrentDictionary<Tuple<Facility, Type>, IQSLog>();
        public IQSLogManager LogManager { get; }
        public ILogMaster LogMaster { get; }

        public LogSource(IQSLogManager logManager, ILogMaster logMaster)
        {
            LogManager = logManager;
            LogMaster = logMaster;
        }
        public IQSLog GetLogger(Facility facility, Type declaringType)
        {
            var key = Tuple.Create(facility, declaringType);
            // Under a race GetOrAdd may call the factory more than once, but only one result is
            // stored and returned to all callers.
            return _loggerCache.GetOrAdd(key, _ => LogManager.GetLogger(facility, declaringType));
        }
        public IQSLog GetLogger(Facility facility, string logName)
        {
            return LogManager.GetLogger(facility, logName);
        }
    }
}
