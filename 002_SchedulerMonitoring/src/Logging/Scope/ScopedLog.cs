/*
 * Wraps one IQSLog facility logger so that each message gets an optional prefix and a set of
 * context columns. Every level method formats its text inside a lambda and hands that lambda to
 * Extend. Extend queries the scope's suppliers, builds a fresh ScopedLogData and runs the lambda
 * with it, discarding any exception. Trace calls go directly to the shared trace logger, and
 * Console echoes a message to standard output as well as to the log.
 */
using System;
using System.Globalization;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging.Scope
{
    public class ScopedLog : IScopedLog, IQSBasicLog
    {
        private readonly IQSLogManager _logManager;

        private readonly IQSLog _log;

        private readonly ITraceLogger<TraceLogFacility> _traceLogger;

        private readonly Func<string> _prefix;

        private readonly IInfoSupplierSource _infoSupplierSource;

        /// <summary>
        /// These column names are passed to each ScopedLogData. They are the same thirteen keys
        /// that ScopedLogData fills.
        /// </summary>
        private readonly string[] _additionalColumns =
        {
            TASK_NAME, TASK_ID, USER, EXECUTION_ID, APP_NAME, APP_ID, EXECUTING_NODE_ID, EXECUTING_NODE_NAME, TASK_STATUS,
            START_TIME, STOP_TIME, DURATION, FAILURE_REASON
        };

        public ScopedLog(
            IQSLogManager logManager,
            IQSLog log,
            ITraceLogger<TraceLogFacility> traceLogger,
            Func<string> prefix,
            IInfoSupplierSource infoSupplierSource)
        {
            _logManager = logManager;
            _log = log;
            _traceLogger = traceLogger;
            _prefix = prefix;
            _infoSupplierSource = infoSupplierSource;
        }

        public bool DebugIsEnabled => _log.IsDebugEnabled;

        public bool TraceIsActive(TraceLogFacility facility)
        {
            return _traceLogger.IsActive(facility);
        }

        public void Debug(object message)
        {
            Extend(logData => _log.Debug(logData, Format(message)));
        }

        public void Debug(object message, Exception ex)
        {
            Extend(logData => _log.Debug(logData, Format(message), ex));
        }

        public void Debug(string message, params object[] parameters)
        {
            // Formatting happens inside the lambda, so a FormatException is swallowed by Extend
            // and nothing is logged.
            Extend(logData => _log.Debug(logData, Format(string.Format(CultureInfo.InvariantCulture, message, parameters))));
        }

        public void Info(object message)
        {
            Extend(logData => _log.Info(logData, Format(message)));
        }

        public void Info(object message, Exception ex)
        {
            Extend(logData => _log.Info(logData, Format(message), ex));
        }

        public void Info(string message, params object[] parameters)
        {
            // Unlike the other params overloads, this one formats only when parameters are given,
            // and it does so before Extend. A message with braces but no parameters is logged as
            // is, while a format error reaches the caller.
            if ((parameters != null) && (parameters.Length > 0))
                message = string.Format(CultureInfo.InvariantCulture, message, parameters);
            Extend(logData => _log.Info(logData, Format(message)));
        }

        public void Warn(object message)
        {
            Extend(logData => _log.Warn(logData, Format(message)));
        }

        public void Warn(object message, Exception ex)
        {
            Extend(logData => _log.Warn(logData, Format(message), ex));
        }

        public void Warn(string message, params object[] parameters)
        {
            Extend(logData => _log.Warn(logData, Format(string.Format(CultureInfo.InvariantCulture, message, parameters))));
        }

        public void Error(object message)
        {
            Extend(logData => _log.Error(logData, Format(message)));
        }

        public void Error(object message, Exception ex)
        {
            Extend(logData => _log.Error(logData, Format(message), ex));
        }

        public void Error(string message, params object[] parameters)
        {
            Extend(logData => _log.Error(logData, Format(string.Format(CultureInfo.InvariantCulture, message, parameters))));
        }

        public void Fatal(object message)
        {
            Extend(logData => _log.Fatal(logData, Format(message)));
        }

        public void Fatal(object message, Exception ex)
        {
            Extend(logData => _log.Fatal(logData, Format(message), ex));
        }

        public void Fatal(string message, params object[] parameters)
        {
            Extend(logData => _log.Fatal(logData, Format(string.Format(CultureInfo.InvariantCulture, message, parameters))));
        }

        public void TraceInfo(TraceLogFacility facility, string message, params object[] parameters)
        {
            // Passing this lets the trace logger reach this object as its basic log.
            _traceLogger.InfoFormat(this, facility, message, parameters);
        }

        public void TraceDebug(TraceLogFacility facility, string message, params object[] parameters)
        {
            _traceLogger.DebugFormat(this, facility, message, parameters);
        }

        /// <summary>
        /// Writes to standard output first, then to the log at the matching level. Off or any
        /// unlisted level reaches only the console.
        /// </summary>
        public void Console(QSLogLevel level, string message, Exception ex = null)
        {
            // For example, level Warning with message "late" prints "[WARNING] late". With an
            // exception, the exception's message and stack trace are appended.
            System.Console.WriteLine(@"[{0}] {1}",
                level.ToString().ToUpper(CultureInfo.InvariantCulture),
                (ex == null)
                    ? message
                    : string.Format(CultureInfo.InvariantCulture, "{0}: {1} {2}", message, ex.Message, ex.StackTrace));
            switch (level)
            {
                case QSLogLevel.Info:
                    Info((object)message, ex);
                    break;
                case QSLogLevel.Debug:
                    Debug((object)message, ex);
                    break;
                case QSLogLevel.Warning:
                    Warn((object)message, ex);
                    break;
                case QSLogLevel.Fatal:
                    Fatal((object)message, ex);
                    break;
                case QSLogLevel.Error:
                    Error((object)message, ex);
                    break;
            }
        }

        /// <summary>
        /// The prefix is evaluated on each call. For example, prefix "Job" and message "started"
        /// give "Job: started". Without a prefix, a null message throws here, inside the guarded
        /// lambda.
        /// </summary>
        private string Format(object message)
        {
            if (_prefix != null)
                return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", _prefix(), message);
            return message.ToString();
        }
        
        public const string TASK_NAME = "TaskName";
        public const string USER = "User";
        public const string EXECUTION_ID = "ExecutionId";
        public const string TASK_ID = "TaskId";
        public const string APP_NAME = "AppName";
        public const string APP_ID = "AppId";
        public const string EXECUTING_NODE_ID = "ExecutingNodeId";
        public const string EXECUTING_NODE_NAME = "ExecutingNodeName";
        public const string TASK_STATUS = "Status";
        public const string START_TIME = "StartTime";
        public const string STOP_TIME = "StopTime";
        public const string DURATION = "Duration";
        public const string FAILURE_REASON = "FailureReason";

        /// <summary>
        /// Without a log manager, the action receives null log data, so no context columns are
        /// added.
        /// </summary>
        private void Extend(Action<ILogData> action)
        {
            if (_logManager == null)
            {
                try
                {
                    action(null);
                }
                catch
                {
                    // ignored 
                }
                return;
            }

            // The task name starts as an empty string, while the app name starts as null.
            // ScopedLogData turns a null app name into an empty string and leaves the task name as
            // given.
            var taskName = "";
            var taskId = Guid.Empty;
            var taskInfoSupplier = _infoSupplierSource?.TaskInfoSupplier;
            if (taskInfoSupplier != null)
            {
                taskInfoSupplier.SupplyTaskInfo(out taskId, out taskName);
            }

            var appId = Guid.Empty;
            string appName = null;
            var appInfoSupplier = _infoSupplierSource?.AppInfoSupplier;
            if (appInfoSupplier != null)
            {
                appInfoSupplier.SupplyAppInfo(out appId, out appName);
            }

            var executionId = Guid.Empty;
            IUserInfo userFromSession = null;
            TaskExecutionStatus? status = null;
            DateTime? startTime = null;
            DateTime? stopTime = null;
            double? duration = null;
            string failureReason = null;
            var sessionInfoSupplier = _infoSupplierSource?.SessionInfoSupplier;
            if (sessionInfoSupplier != null)
            {
                // The session supplier fills the execution id, user, status, times, duration and
                // failure reason. Without it, these values stay empty or null.
                sessionInfoSupplier.SupplySessionInfo(out executionId, out userFromSession, out status, out startTime,
                    out stopTime, out duration, out failureReason);
            }

            var executorId = Guid.Empty;
            string executingNodeName = null;
            var executorInfoSupplier = _infoSupplierSource?.ExecutorInfoSupplier;
            if (executorInfoSupplier != null)
            {
                executorInfoSupplier.SupplyExecutorInfo(out executorId, out executingNodeName);
            }

            // A new data object is built for each message, so the columns always reflect the
            // suppliers at that moment.
            var logData = new ScopedLogData(_additionalColumns, taskName, taskId, userFromSession, appId, appName,
                executionId, status, startTime, stopTime, duration, failureReason, executorId, executingNodeName);

            // Exceptions from the logger or from formatting are discarded, so logging never
            // interrupts the caller.
            try
            {
                action(logData);
            }
            catch
            {
                // ignored 
            }
        }
    }
}
