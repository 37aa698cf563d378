/*
 * Keeps the logging system's verbosity in step with scheduler settings. InitLogging runs the
 * injected log-file security setup. SetLogLevel converts a settings object into a log level and
 * passes it to the log manager of the shared ILogSource. SetLogLevel remembers the last settings
 * it applied, under a lock, and skips the push when all nine verbosity fields match. Repeated
 * updates with unchanged values therefore reach the log manager only once.
 */
using Scheduler.Domain.Model;
using Garvovex.Sense.Common.Security.Logging;
using Garvovex.Sense.Logging;
using System;

namespace Scheduler.Monitoring.Logging
{
    public class LogController : ILogController
    {
        private readonly ILogSource _logSource;
        /// <summary>
        /// This is a factory rather than an instance, so the setup work happens only when
        /// InitLogging invokes it. The object it returns is discarded.
        /// </summary>
        private readonly Func<ISetupLogFileSecurityAlgorithms> _setupLogFileSecurityAlgorithms;
        private readonly ILogVerbositySettingConverter _logSettingsConverter;
        private readonly object _levelLock = new object();
        /// <summary>
        /// Holds the last settings passed to the log manager. It starts null, so the first
        /// SetLogLevel call always applies its settings.
        /// </summary>
        private SchedulerServiceSettingsLogVerbosity _lastVerbosity = null;

        public LogController(ILogSource logSource, Func<ISetupLogFileSecurityAlgorithms> setupLogFileSecurityAlgorithms,
            ILogVerbositySettingConverter logSettingsConverter)
        {
            _logSource = logSource;
            _setupLogFileSecurityAlgorithms = setupLogFileSecurityAlgorithms;
            _logSettingsConverter = logSettingsConverter;
        }

        public void InitLogging()
        {
            _setupLogFileSecurityAlgorithms();
        }

        public void SetLogLevel(SchedulerServiceSettingsLogVerbosity logVerbositySetting)
        {
            // The lock makes the comparison, the store and the push one step. Two concurrent
            // updates therefore cannot leave _lastVerbosity out of line with what the log manager
            // last received.
            lock(_levelLock)
            {
                if(LogVerbosityEqual(_lastVerbosity, logVerbositySetting))
                {
                    return;
                }
                _lastVerbosity = logVerbositySetting;

                _logSource.LogManager.SetLogLevel(_logSettingsConverter.Convert(logVerbositySetting));
            }
        }

        private bool LogVerbosityEqual(SchedulerServiceSettingsLogVerbosity v1, SchedulerServiceSettingsLogVerbosity v2)
        {
            // If either side is null the result is false. A null setting is never treated as
            // unchanged and is always handed to the converter.
            if (v1 != null && v2 != null)
            {
                if (v1.LogVerbosityApplication.Equals(v2.LogVerbosityApplication))
                {
                    if (v1.LogVerbosityAudit.Equals(v2.LogVerbosityAudit))
                    {
                        if (v1.LogVerbosityPerformance.Equals(v2.LogVerbosityPerformance))
                        {
                            if (v1.LogVerbositySecurity.Equals(v2.LogVerbositySecurity))
                            {
                                if (v1.LogVerbositySystem.Equals(v2.LogVerbositySystem))
                                {
                                    if (v1.LogVerbosityTaskExecution.Equals(v2.LogVerbosityTaskExecution))
                                    {
                                        if (v1.LogVerbosityAuditActivity.Equals(v2.LogVerbosityAuditActivity))
                                        {
                                            if (v1.LogVerbosityAuditSecurity.Equals(v2.LogVerbosityAuditSecurity))
                                            {
                                                return v1.LogVerbosityService.Equals(v2.LogVerbosityService);
                                            }
                                            
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
