/*
 * One running execution: its task, ids and user, start and abort, plus a finish event.
 */
using System;
using Scheduler.Domain.Model;
using Scheduler.Slave.Tasks;

namespace Scheduler.Slave.Execution
{
    internal interface IExecutor
    {
        ISchedulerTask SchedulerTask { get; }
        Guid ExecutionId { get; }
        IUserInfo User { get; }
        event ExecutionFinishedEventHandler ExecutionFinished;
        void Start();
        void Abort();
    }
}
