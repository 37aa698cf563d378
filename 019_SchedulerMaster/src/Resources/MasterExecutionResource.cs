/*
 * Forwards execution callbacks, each keyed by a task id and an execution id, to the execution
 * manager. Completion and failure become fixed final statuses. Free-text messages and archived
 * script logs are passed through as they are. A numeric state change is first parsed into a
 * TaskExecutionStatus and then forwarded along with its message.
 */
using System;
using System.Globalization;

using Scheduler.Core.Resource;
using Scheduler.Domain.Model;
using Scheduler.Master.Executor;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Resources
{
    internal class MasterExecutionResource: IMasterExecutionResource
    {
        private readonly IExecutionManager _executionManager;
        private readonly ILogScope _log;
        public MasterExecutionResource(IExecutionManager executionManager, ILogScope logScope)
        {
            _executionManager = executionManager;
            // The log scope is narrowed to this type, so its entries carry the resource's own
            // scope.
            _log = logScope.SubScope(GetType());
        }

        public void TaskExecutionCompleted(Guid id, Guid executionid)
        {
            // Completion and failure carry no text, so null is passed where
            // TaskExecutionStateChange passes its message.
            _executionManager.ExecutionStateChanged(id, executionid, TaskExecutionStatus.FinishedSuccess, null);
        }

        public void TaskExecutionFailed(Guid id, Guid executionid)
        {
            _executionManager.ExecutionStateChanged(id, executionid, TaskExecutionStatus.FinishedFail, null);
        }

        public void TaskExecutionMessage(string message, Guid id, Guid executionid)
        {
            _executionManager.ExecutionMessageReceived(id, executionid, message);
        }

        public void TaskExecutionStateChange(string message, Guid taskid, Guid executionid, int newstate)
        {
            // The int is turned into invariant-culture text, and Enum.TryParse reads numeric text
            // as the enum's underlying value, so 3 becomes the member whose value is 3.
            if (!Enum.TryParse(newstate.ToString(CultureInfo.InvariantCulture), out TaskExecutionStatus status))
            {
                // When parsing fails, the error is logged and the manager is not notified of any
                // change.
                _log.Application.Error(
                    FormatHelper.With("Failed to parse ExecutionStatus {0} to TaskExecutionStatus for TaskId {1} and ExecutionId {2}", newstate, taskid, executionid));
                return;
            }
            _executionManager.ExecutionStateChanged(taskid, executionid, status, message);
        }

        public void ScriptLogArchived(ArchivedScriptLog archivedScriptLog, Guid taskid, Guid executionid)
        {
            _executionManager.ExecutionScriptLogArchived(taskid, executionid, archivedScriptLog);
        }
    }
}
