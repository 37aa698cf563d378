/*
 * Fills in the current application's id and name through out parameters.
 */
using System;

namespace Scheduler.Monitoring.Logging.Scope
{
    public interface IAppInfoSupplier
    {
        void SupplyAppInfo(out Guid appId, out string appName);
    }
}
