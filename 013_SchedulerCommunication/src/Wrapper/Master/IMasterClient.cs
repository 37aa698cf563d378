using System;
using System.Threading.Tasks;

using Scheduler.Domain.Model;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Wrapper.Master
{
    /// <summary>
    /// Calls a slave makes to the master about the executions it runs. Each call names both the
    /// task and the execution.
    /// </summary>
    public interface IMasterClient
    {
        /// <summary>
        ///     Sent by a slave when a task ends in FAILED state.
        /// </summary>
        Task TaskFailed(Guid taskId, Guid executionId, Exception exception);

        /// <summary>
        ///     Sent by a slave for every message emitted while executing a task.
        /// </summary>
        Task TaskMessage(Guid taskId, Guid executionId, string message);

        /// <summary>
        /// Reports a state transition of one execution, with a message.
        /// </summary>
        Task TaskStateChanged(Guid taskId, Guid executionId, TaskExecutionStatus newState, string message);

        /// <summary>
        ///     Tell the master that a new archived script log is available
        /// </summary>
        Task ScriptLogArchived(Guid taskId, Guid executionId, ArchivedScriptLog archivedScriptLog);

        /// <summary>
        /// Carries the caller's current load as an integer.
        /// </summary>
        Task Alive(int load);
    }
}
