/*
 * Fills in the current task's id and name through out parameters.
 */
using System;

namespace Scheduler.Monitoring.Logging.Scope
{
    public interface ITaskInfoSupplier
    {
        void SupplyTaskInfo(out Guid taskId, out string taskName);
    }
}
