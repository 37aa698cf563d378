/*
 * Wraps a Slave node as an executor. Its id and name come from the node's current SchedulerService
 * info, and active execution ids are fetched from the node. Resumed executions are built by an
 * injected factory that receives this executor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Scheduler.Master.Info;
using Scheduler.Master.Slave;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Master.Executor
{
    public class Executor : IExecutor, IExecutorInfoSupplier
    {
        private readonly Func<Guid, IExecutor, TaskInfo, IExecutionController, IExecution> _resumedExecutionFactory;

        public Executor(Slave.Slave node, Func<Guid, IExecutor, TaskInfo, IExecutionController, IExecution> resumedExecutionFactory)
        {
            Node = node;
            _resumedExecutionFactory = resumedExecutionFactory;
        }

        /// <summary>
        /// Guid.Empty when the node has no info yet; Name is null in that case or when no server
        /// node configuration is attached.
        /// </summary>
        public Guid Id => Info?.ID ?? Guid.Empty;
        public string Name => Info?.ServerNodeConfiguration?.HostName;
        public Domain.Model.SchedulerService Info => Node.Info;
        public Slave.Slave Node { get; }

        public Task<List<Guid>> FetchActiveExecutionIds()
        {
            return Node.ActiveExecutions();
        }

        public void SupplyExecutorInfo(out Guid executorId, out string executorName)
        {
            executorId = Id;
            executorName = Name;
        }
        
        public IExecution CreateResumedExecution(Guid executionId, Info.TaskInfo taskInfo, IExecutionController controller)
        {
            return _resumedExecutionFactory.Invoke(executionId, this, taskInfo, controller);
        }
    }
}
