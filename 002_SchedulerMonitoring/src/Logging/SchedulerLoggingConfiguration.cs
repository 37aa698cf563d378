/*
 * Supplies the scheduler's logging configuration on top of the library default. It attaches extra
 * named columns to the SchedulerManager and TaskExecution facilities and reads the configuration
 * path from the scheduler folder. It also sets a file-size cap for the monitoring service
 * facility.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.IO;
using Garvovex.Sense.Logging;

namespace Scheduler.Monitoring.Logging
{
    internal class SchedulerLoggingConfiguration : DefaultLoggingConfiguration
    {
        public SchedulerLoggingConfiguration(ISystemFolderInformation systemFolderInformation)
        {
            // Each tuple pairs a facility with the column names its log entries carry.
            // TaskExecution gets the node, status, timing and failure columns on top of the task,
            // app and execution ids.
            AdditionalColumns =
                new List<Tuple<Facility, IEnumerable<string>>>
                {
                    new Tuple<Facility, IEnumerable<string>>(Facility.SchedulerManager, _extendedTaskColumns),
                    new Tuple<Facility, IEnumerable<string>>(Facility.TaskExecution, _extendedTaskExecutionColumns)
                };
            // The configuration path is taken from the scheduler folder that the injected folder
            // information reports.
            LogConfigurationFilePath = systemFolderInformation.GetSchedulerFolder();
            AdditionalColumnsLogDataMapping = new LogDataFacilityMapping();
            // The cap works out to 50 * 1024 = 51200 and applies only to
            // Facility.SchedulerMonitoringService.
            MaxFileSizes = new List<Tuple<Facility, long>>
            {
                Tuple.Create(Facility.SchedulerMonitoringService, (long)50*1024)
            };
        }
        
        /// <summary>
        /// These strings must match the keys that ScopedLogData writes, otherwise the configured
        /// columns stay empty.
        /// </summary>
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
        /// Static initializers run before any instance constructor, so the constructor can read
        /// these arrays even though they are declared below it.
        /// </summary>
        private static readonly string[] _extendedTaskColumns =
        {
            TASK_NAME, TASK_ID, USER, EXECUTION_ID, APP_NAME, APP_ID
        };

        private static readonly string[] _extendedTaskExecutionColumns =
        {
            TASK_ID, TASK_NAME, APP_ID, APP_NAME, EXECUTION_ID, EXECUTING_NODE_ID, EXECUTING_NODE_NAME, TASK_STATUS, START_TIME,
            STOP_TIME, DURATION, FAILURE_REASON
        };
    }
}
