/*
 * Answers verification queries. Whether a task may run on this node comes from the task
 * verification component, and whether a task or execution is running comes from the execution
 * manager. Each method passes straight through with no state or extra checks.
 */
using System;
using Scheduler.Core.Resource;
using Scheduler.Slave.Execution;
using Scheduler.Slave.Verification;
using Scheduler.Domain.Model;

namespace Scheduler.Slave.Resources
{
    internal class SlaveVerificationResource : ISlaveVerificationResource
    {
        private readonly ITaskVerification _taskVerification;
        private readonly IExecutionManager _executionManager;

        public SlaveVerificationResource(ITaskVerification taskVerification, IExecutionManager executionManager)
        {
            _taskVerification = taskVerification;
            _executionManager = executionManager;
        }

        /// <inheritdoc />
        public TaskVerificationResponse CanExecuteTask(Guid taskid)
        {
            return _taskVerification.CanExecuteTask(taskid);
        }

        /// <inheritdoc />
        public bool IsExecutingTask(Guid taskid)
        {
            // This check is keyed by task ID, while ExecutionIsActive below is keyed by execution
            // ID.
            return _executionManager.IsExecutingTask(taskid);
        }

        /// <inheritdoc />
        public bool ExecutionIsActive(Guid executionid)
        {
            return _executionManager.IsExecutionActive(executionid);
        }
    }
}
