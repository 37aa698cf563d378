namespace Scheduler.Master.Slave
{
    using Task = System.Threading.Tasks.Task;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using Scheduler.Domain.Model;

    /// <summary>
    /// Manages the known collection of slaves.
    /// </summary>
    public interface ISlaveManager
    {
        /// <summary>
        /// Activates the slave manager.
        /// It will load all the slaves and register event listeners
        /// so that changes to the slave SchedulerService are propagated.
        /// </summary>
        /// <returns>A <see cref="Task"/> that represents the activation operation.</returns>
        Task Activate();

        /// <summary>
        /// Refreshes the slave manager.
        /// It will reload all the slaves.
        /// </summary>
        /// <returns>A <see cref="Task"/> that represents the refresh operation.</returns>
        Task Refresh();

        /// <summary>
        /// Deactivates the slave manager.
        /// </summary>
        /// <returns>A <see cref="Task"/> that represents the deactivate operation.</returns>
        Task Deactivate();

        /// <summary>
        /// Informs listeners that a slave SchedulerService has been added.
        /// </summary>
        /// <param name="slaveId">The id of the slave SchedulerService.</param>
        /// <returns>A <see cref="Task"/> that represents the await operation.</returns>
        Task SchedulerAdded(Guid slaveId);

        /// <summary>
        /// Informs listeners that a slave SchedulerService has been updated.
        /// </summary>
        /// <param name="slaveId">The id of the slave SchedulerService.</param>
        /// <returns>A <see cref="Task"/> that represents the await operation.</returns>
        Task SchedulerUpdated(Guid slaveId);

        /// <summary>
        /// Informs listeners that a slave SchedulerService has been deleted.
        /// </summary>
        /// <param name="slaveId">The id of the slave SchedulerService.</param>
        /// <returns>A <see cref="Task"/> that represents the await operation.</returns>
        Task SchedulerDeleted(Guid slaveId);

        /// <summary>
        /// Informs listeners that a new server node configuration has been updated.
        /// </summary>
        /// <param name="serverNodeConfigurationId">The id of the server node configuration.</param>
        /// <returns>A <see cref="Task"/> that represents the await operation.</returns>
        Task ServerNodeConfigurationUpdated(Guid serverNodeConfigurationId);

        /// <summary>
        /// Get all known slaves.
        /// </summary>
        /// <returns>All known slaves.</returns>
        List<Slave> GetAll();

        /// <summary>
        /// Get an available slave from the task.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="cancellation">A cancellation token.</param>
        /// <returns>An available slave for the task.</returns>
        Task<Slave> GetExecutionSlave(ITask task, CancellationToken? cancellation);
    }
}
