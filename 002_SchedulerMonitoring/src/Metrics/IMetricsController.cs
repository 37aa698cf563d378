/*
 * Owns a REST engine and exposes calls to initiate it, activate it with a per-core threading
 * factor, and deactivate it.
 */
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Scheduler.Monitoring.Metrics
{
    public interface IMetricsController
    {
        IRESTEngine RestEngine { get; }

        void InitiateRESTEngine();

        void DeactivateRESTEnginge();

        void ActivateRESTEngine(int threadingFactorPerCore, bool silent = false);
    }
}
