/*
 * Contract for managing executors and their executions. Event listening and event processing are
 * activated as separate steps. It checks eligibility against a controller, creates new executions
 * from task info, lists executors, and accepts execution events keyed by both task ID and
 * execution ID.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Scheduler.Domain.Model;
using Scheduler.Master.Info;

namespace Scheduler.Master.Executor
{
    using Task = System.Threading.Tasks.Task;
    public interface IExecutionManager
    {
        void ActivateEventListening();
        void ActivateEventProcessing();
        void Deactivate();
        Task VerifyExecutionElegibility(IExecutionController controller);
        List<IExecutor> GetAllExecutors();
        Task<IExecution> CreateNewExecution(TaskInfo taskInfo, IExecutionController controller);

        void ExecutionStateChanged(Guid taskId, Guid executionId, TaskExecutionStatus newState, string message);
        void ExecutionMessageReceived(Guid taskId, Guid executionId, string message);
        void ExecutionScriptLogArchived(Guid taskId, Guid executionId, ArchivedScriptLog archivedScriptLog);
    }
}
