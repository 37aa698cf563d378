namespace Scheduler.Master.Task
{
    using System;
    using System.Threading.Tasks;

    using Scheduler.Domain.Model;

    /// <summary>
    /// A scheduled task on the master, identified by Id, whose Start, Stop and Delete act for a
    /// given user.
    /// </summary>
    public interface ITask
    {
        /// <summary>
        /// Identity of the task; the task manager's Get and GetPossiblyNew look tasks up by this
        /// id.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Display name of the task.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Returns the id of the session the task is currently tracking, the same kind of id that
        /// Start returns.
        /// </summary>
        Guid CurrentSessionId();

        /// <summary>
        /// Informs listeners that the task has been updated.
        /// </summary>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the await operation.</returns>
        System.Threading.Tasks.Task ConfigurationChanged();

        /// <summary>
        /// Informs listeners that the task schedule has been updated.
        /// </summary>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the await operation.</returns>
        System.Threading.Tasks.Task ScheduleChanged();

        /// <summary>
        /// Starts the task.
        /// </summary>
        /// <param name="user">The current user.</param>
        /// <returns>A <see cref="Task{T}"/> that represents the start operation result.</returns>
        Task<Guid> Start(IUserInfo user);

        /// <summary>
        /// Stops the task.
        /// </summary>
        /// <param name="user">The current user.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the stop operation.</returns>
        System.Threading.Tasks.Task Stop(IUserInfo user);

        /// <summary>
        /// Deletes the task.
        /// </summary>
        /// <param name="user">The current user.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the delete operation.</returns>
        System.Threading.Tasks.Task Delete(IUserInfo user);
    }
}
