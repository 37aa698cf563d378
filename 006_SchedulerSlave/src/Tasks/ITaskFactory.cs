/*
 * Builds tasks for a user; ExecutionManager treats a null from Create as task not found.
 */
using System;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Slave.Tasks
{
    internal interface ITaskFactory
    {
        ISchedulerTask Create(Guid taskId, IUserInfo user, ILogScope logScope);

        void UpdateFactorySettings(bool taskImpersonationMode);
    }
}
