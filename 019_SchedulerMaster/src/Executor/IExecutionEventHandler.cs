/*
 * Synchronous receiver for execution events keyed only by execution ID: state changes, messages
 * and archived script logs.
 */
using Scheduler.Core;
using Scheduler.Domain.Model;
using System;

namespace Scheduler.Master.Executor
{
    public interface IExecutionEventHandler
    {
        void ExecutionStateChanged(Guid executionId, TaskExecutionStatus newState, string message);
        void ExecutionMessageReceived(Guid executionId, string message);
        void ExecutionScriptLogArchived(Guid executionId, ArchivedScriptLog archivedScriptLog);
    }
}
