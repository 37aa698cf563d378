/*
 * Fills in the current service's id and name through out parameters.
 */
using System;

namespace Scheduler.Monitoring.Logging.Scope
{
    public interface IServiceInfoSupplier
    {
        void SupplyServiceInfo(out Guid serviceId, out string serviceName);
    }
}
