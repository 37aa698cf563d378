using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Scheduler.Domain.Model;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Wrapper.Slave
{
    /// <summary>
    /// Commands and queries the master sends to one slave. SessionActive takes an execution session
    /// id, and the other calls take a task id. ActiveExecutions also counts queued executions.
    /// </summary>
    public interface ISlaveClient
    {
        /// <summary>
        /// Base address of the slave that this client targets.
        /// </summary>
        Uri Uri { get; }

        /// <summary>
        ///     Tell the slave to start executing a task
        /// </summary>
        Task StartTask(Guid taskId, Guid executionId, IUserInfo userInfo);

        /// <summary>
        ///     Tell the slave to stop a task that should be ruunning or queued
        /// </summary>
        Task StopTask(Guid taskId, Guid executionId, IUserInfo userInfo);

        /// <summary>
        ///     Ask the slave if it is able to a task
        /// </summary>
        Task<TaskVerificationResponse> CanExecuteTask(Guid taskId, CancellationToken? cancellation);

        /// <summary>
        ///     Ask the slave if it is actively executing a specific task
        /// </summary>
        Task<bool> TaskExecuting(Guid taskId);

        /// <summary>
        ///     Ask the slave if it has an active execution for a session
        /// </summary>
        Task<bool> SessionActive(Guid taskExecutionSessionId);

        /// <summary>
        ///     Ask the slave what tasks it is executing right now
        /// </summary>
        Task<List<Guid>> ExecutingTasks();

        /// <summary>
        ///     Ask the slave what executions are active, including queued
        /// </summary>
        Task<List<Guid>> ActiveExecutions();
    }
}
