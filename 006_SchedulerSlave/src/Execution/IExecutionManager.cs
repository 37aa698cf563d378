/*
 * Contract for starting and stopping executions on the slave by task and execution id, and for
 * querying which tasks and executions are running.
 */
using System;
using System.Collections.Generic;
using Scheduler.Domain.Model;

namespace Scheduler.Slave.Execution
{
    internal interface IExecutionManager
    {
        void Start(Guid taskId, Guid executionId, IUserInfo user);

        void Stop(Guid taskId, Guid executionId, IUserInfo userInfo);

        IEnumerable<Guid> ExecutingTasks();

        IEnumerable<Guid> ActiveExecutions();

        bool IsExecutingTask(Guid taskId);

        bool IsExecutionActive(Guid executionId);
    }
}
