/*
 * Bundles the suppliers of task, app, executor, session and service details; ServiceLog reads them
 * and skips any that are null.
 */
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Monitoring.Logging.Scope
{
    public interface IInfoSupplierSource
    {
        ITaskInfoSupplier TaskInfoSupplier{ get; }
        IAppInfoSupplier AppInfoSupplier { get; }
        IExecutorInfoSupplier ExecutorInfoSupplier { get; }
        ISessionInfoSupplier SessionInfoSupplier { get; }
        IServiceInfoSupplier ServiceInfoSupplier { get; }
    }
}
