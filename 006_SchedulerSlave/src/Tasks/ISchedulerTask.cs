/*
 * A runnable task with an identity, an enabled flag, limits, execution and abort. Executor calls
 * SetContext in its constructor, before Start calls Execute.
 */
using System;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Slave.Execution;

namespace Scheduler.Slave.Tasks
{
    internal interface ISchedulerTask : ITaskInfoSupplier
    {
        Guid Id { get; }

        bool Enabled { get; }

        TimeSpan SessionTimeoutInMinutes { get; }

        int MaxRetries { get; }

        void Execute();

        void Abort();

        void SetContext(IExecutionContext context);
    }
}
