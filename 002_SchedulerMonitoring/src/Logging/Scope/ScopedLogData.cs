/*
 * Holds the context-column values for one scoped log entry, keyed by the same names the logging
 * configuration declares. The constructor turns each input into a string or null. Empty GUIDs,
 * missing nullable values and an empty node name become null, while a null app name becomes an
 * empty string. Times go through a TimestampConverter, and the duration uses invariant culture.
 */
using System;
using System.Globalization;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging.Utility;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging.Scope
{
    [CLSCompliant(false)]
    public class ScopedLogData : LogData
    {
        /// <summary>
        /// The column list is handed to the base LogData, and the indexer below then fills each
        /// named column.
        /// </summary>
        public ScopedLogData(
            string[] additionalColumns,
            string taskName,
            Guid taskId,
            IUserInfo user,
            Guid appId,
            string appName,
            Guid executionId,
            TaskExecutionStatus? status,
            DateTime? startTime,
            DateTime? stopTime,
            double? duration,
            string failureReason,
            Guid executorId,
            string executingNodeName
            ) : base(null, additionalColumns)
        {
            // The converter must be set before the time columns below use it.
            _converter = new TimestampConverter();

            this[TASK_NAME] = taskName;
            // Guid.Empty is stored as null, so an absent id leaves the column blank instead of
            // showing a zero GUID.
            this[TASK_ID] = taskId == Guid.Empty ? null : taskId.ToString();
            // The user column takes CompleteUser from the supplied user, or null when no user is
            // given.
            this[USER] = user == null ? null : user.CompleteUser;
            this[EXECUTION_ID] = executionId == Guid.Empty ? null : executionId.ToString();
            // AppName is the one column that becomes an empty string when no value is given.
            this[APP_NAME] = appName ?? string.Empty;
            this[APP_ID] = appId == Guid.Empty ? null : appId.ToString();
            this[EXECUTING_NODE_ID] = executorId == Guid.Empty ? null : executorId.ToString();
            this[EXECUTING_NODE_NAME] = string.IsNullOrEmpty(executingNodeName) ? null : executingNodeName;
            this[TASK_STATUS] = status.HasValue ? status.Value.ToString() : null;
            this[START_TIME] = startTime.HasValue ? _converter.Convert(startTime.Value) : null;
            this[STOP_TIME] = stopTime.HasValue ? _converter.Convert(stopTime.Value) : null;
            // Invariant culture keeps the decimal point fixed, so 1.5 always becomes "1.5".
            this[DURATION] = duration.HasValue ? duration.Value.ToString(CultureInfo.InvariantCulture) : null;
            this[FAILURE_REASON] = failureReason;
        }

        /// <summary>
        /// Although it is declared after the constructor, this field is assigned in the constructor
        /// before it is read.
        /// </summary>
        private readonly IConverter<DateTime, string> _converter;

        private const string TASK_NAME = "TaskName";
        private const string USER = "User";
        private const string EXECUTION_ID = "ExecutionId";
        private const string TASK_ID = "TaskId";
        private const string APP_NAME = "AppName";
        private const string APP_ID = "AppId";
        private const string EXECUTING_NODE_ID = "ExecutingNodeId";
        private const string EXECUTING_NODE_NAME = "ExecutingNodeName";
        private const string TASK_STATUS = "Status";
        private const string START_TIME = "StartTime";
        private const string STOP_TIME = "StopTime";
        private const string DURATION = "Duration";
        private const string FAILURE_REASON = "FailureReason";
    }
}
