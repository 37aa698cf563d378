/*
 * Contract for one executor. It gives identity, service info and node, fetches the IDs of its
 * active executions, and rebuilds an execution object for an existing execution ID with task info
 * and a controller.
 */
using System.Collections.Generic;
using Scheduler.Domain.Model;
using System.Threading.Tasks;
using Scheduler.Master.Info;
using Scheduler.Master.Slave;
using Scheduler.Monitoring.Logging.Scope;
using System;

namespace Scheduler.Master.Executor
{
    public interface IExecutor: IExecutorInfoSupplier
    {
        Guid Id { get; }
        string Name { get; }
        SchedulerService Info { get; }
        Slave.Slave Node { get; }
        Task<List<Guid>> FetchActiveExecutionIds();
        IExecution CreateResumedExecution(Guid executionId, TaskInfo taskInfo, IExecutionController controller);
    }
}
