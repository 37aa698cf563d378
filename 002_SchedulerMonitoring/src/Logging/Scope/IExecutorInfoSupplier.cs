/*
 * Fills in the current executor's id and name through out parameters.
 */
using System;

namespace Scheduler.Monitoring.Logging.Scope
{
    public interface IExecutorInfoSupplier
    {
        void SupplyExecutorInfo(out Guid executorId, out string executorName);
    }
}
