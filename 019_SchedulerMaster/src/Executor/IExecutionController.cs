/*
 * Callback contract that executions use to report back. State changes, messages and archived
 * script logs are awaited. Timeouts, abort timeouts and store communication failures are reported
 * synchronously. The controller also supplies the cancellation token and log scope for the
 * execution.
 */
using System.Threading;
using Scheduler.Domain.Model;
using System.Threading.Tasks;
using Scheduler.Monitoring.Logging.Scope;
using System;

namespace Scheduler.Master.Executor
{
    using Task = System.Threading.Tasks.Task;
    public interface IExecutionController
    {
        CancellationToken CancellationToken { get; }
        ILogScope LogScope { get; }
        Task ExecutionStateChanged(IExecution execution, TaskExecutionStatus newState, string message);
        Task ExecutionMessageReceived(IExecution execution, string message);
        Task ExecutionScriptLogArchived(IExecution execution, ArchivedScriptLog fileReferenceId);
        void ExecutionTimeout(IExecution execution);
        void ExecutionAbortTimeout(IExecution execution);
        void ExecutionStoreCommunicationFailed(Exception ex);
    }
}
