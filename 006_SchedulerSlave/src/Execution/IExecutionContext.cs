/*
 * Callbacks that a running task uses to report its outcome, messages, state changes and archived
 * script logs back toward the master.
 */
using System;
using Scheduler.Domain.Model;

namespace Scheduler.Slave.Execution
{
    public interface IExecutionContext
    {
        Guid ExecutionId { get; }

        void OnTaskFailed(Exception exception);

        void OnTaskSucceeded();

        void OnPostbackMessage(string message);

        void OnTaskStateChange(Guid taskId, Guid executionId, TaskExecutionStatus newState, string message);

        void OnScriptLogArchived(ArchivedScriptLog archivedScriptLog);
    }
}
