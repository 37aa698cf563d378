/*
 * Owns the monitoring REST engine. InitiateRESTEngine builds the engine and maps its routes
 * through RestApiConfigurator.Monitor, ActivateRESTEngine starts it, and DeactivateRESTEnginge
 * stops it. InitiateRESTEngine must run before ActivateRESTEngine, because activation calls into
 * RestEngine.
 */
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Resource;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Scheduler.Monitoring.Metrics
{
    public class MetricsController : IMetricsController
    {
        private readonly ILogScope _log;
        private readonly IRESTEngineFactory _restEngineFactory;

        public MetricsController(IRESTEngineFactory restEngineFactory, ILogScope logScope)
        {
            _log = logScope.SubScope(this.GetType());
            _restEngineFactory = restEngineFactory;
        }

        public IRESTEngine RestEngine { get; private set; }

        public void InitiateRESTEngine()
        {
            if(RestEngine?.Running ?? false)
            {
                return;
            }

            // An existing engine that is not running is replaced by a new one with freshly mapped
            // routes.
            RestEngine = RestApiConfigurator.Monitor.CreateEngine(_restEngineFactory, "Scheduler Monitoring REST Server");
            RestApiConfigurator.Monitor.RegisterRoutes(RestEngine);
        }

        public void DeactivateRESTEnginge()
        {
            RestEngine?.Deactivate();
        }

        public void ActivateRESTEngine(int threadingFactorPerCore, bool silent = false)
        {
            if(RestEngine?.Running ?? false)
            {
                return;
            }

            // Activation happens whatever the value of silent, which only suppresses the Info line
            // below.
            RestEngine.Activate(threadingFactorPerCore);
            if(!silent)
            {
                _log.System.Info("Scheduler Monitoring REST Server activated");
            }
        }
    }
}
