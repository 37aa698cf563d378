namespace Scheduler.Master.Task
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using Scheduler.Domain.Model;

    /// <summary>
    /// Task manager manages all the tasks of the application.
    /// </summary>
    public interface ITaskManager
    {
        /// <summary>
        /// Add a listener for when sessions are updated.
        /// The listener will have these parameters:
        /// - task: The task object associated with the session
        /// - sessionId: The session id
        /// - progress: The execution progress of the session.
        /// - user: The user for which the session was created
        /// </summary>
        /// <param name="listener">The session update listener.</param>
        void AddSessionListener(Action<MasterTask, Guid, TaskSessionProgress, IUserInfo> listener);

        /// <summary>
        /// Activates the task manager.
        /// It will load all the tasks and register event listeners
        /// so that changes to tasks, and slaves are propagated.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token (default = null).</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the activation operation.</returns>
        System.Threading.Tasks.Task Activate(CancellationToken? cancellationToken = null);

        /// <summary>
        /// Deactivates the task manager.
        /// </summary>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the deactivate operation.</returns>
        System.Threading.Tasks.Task Deactivate();

        /// <summary>
        /// Refreshes the task manager.
        /// It will reload all the tasks.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token (default = null).</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the refresh operation.</returns>
        System.Threading.Tasks.Task Refresh(CancellationToken? cancellationToken = null);

        /// <summary>
        /// Shuts down the task manager.
        /// </summary>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the shutdown operation.</returns>
        System.Threading.Tasks.Task Shutdown();

        /// <summary>
        /// Informs listeners that a task has been added.
        /// </summary>
        /// <param name="taskId">The id of the task.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the await operation.</returns>
        System.Threading.Tasks.Task TaskAdded(Guid taskId);

        /// <summary>
        /// Gets a task by id.
        /// </summary>
        /// <param name="taskId">The task id.</param>
        /// <returns>The found task.</returns>
        ITask Get(Guid taskId);

        /// <summary>
        /// Gets all the tasks.
        /// </summary>
        /// <returns>All the known tasks.</returns>
        List<ITask> GetAll();

        /// <summary>
        /// Get all else possibly adds a task.
        /// </summary>
        /// <param name="taskId">The task id.</param>
        /// <returns>A task object.</returns>
        ITask GetPossiblyNew(Guid taskId);
    }
}
