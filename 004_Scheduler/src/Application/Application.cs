/*
 * Starts the scheduler service in a fixed order and stops it again. Start initiates logging,
 * records hardware details, starts health reporting, waits until certificate installation signals
 * completion, marks the service as running, activates the repository connection and only then
 * builds and activates the service coordinator. A failure at any step propagates out of Start and
 * skips every later step. The coordinator is built lazily, so Shutdown can tell whether it was
 * ever created.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Common.Monitoring;
using Garvovex.Sense.Common.Security.Certificates;
using Garvovex.Sense.Logging;
using Garvovex.Sense.IO;
using Scheduler.Bootstrap;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Core;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Health;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Application
{
    public class Application : IApplication
    {
        private readonly ILogScope _log;
        private readonly ILogMaster _logMaster;
        private readonly ICertificatesInstalled _certificatesInstalled;
        private readonly IHealthReporter _healthReporter;
        private readonly IHealthCheckProvider _healthCheckProvider;
        private readonly IRepositoryConnection _repositoryConnection;
        /// <summary>
        /// Wraps the injected factory so the coordinator is built on first access to Value;
        /// IsValueCreated tells Shutdown whether that ever happened.
        /// </summary>
        private readonly Lazy<IServiceCoordinator> _lazyServiceCoordinator;

        public Application(ILogScope log, ILogMaster logMaster, ICertificatesInstalled certificatesInstalled, IHealthReporter healthReporter, IHealthCheckProvider healthCheckProvider, IRepositoryConnection repositoryConnection, Func<IServiceCoordinator> serviceCoordinatorFactory)
        {
            _log = log;
            _logMaster = logMaster;
            _certificatesInstalled = certificatesInstalled;
            _healthReporter = healthReporter;
            _healthCheckProvider = healthCheckProvider;
            _repositoryConnection = repositoryConnection;

            _lazyServiceCoordinator = new Lazy<IServiceCoordinator>(serviceCoordinatorFactory);
        }

        public async Task Start()
        {
            _logMaster.Initiate(GarvovexService.Scheduler, _log.QsLogManager);
            LogHardware();

            _log.System.Info("Starting health reporter");
            _healthReporter.Start();

            await InstallCertificates();

            // Reached only after the certificate task completes; if it faults, the await throws
            // and the state is never set to Running.
            _healthCheckProvider.SchedulerServiceState = ServiceStateEnum.Running;

            //Establish secure repository communication
            await _repositoryConnection.Activate();

            // First access to Value invokes the factory, so the coordinator is constructed only
            // once the repository connection is active.
            await _lazyServiceCoordinator.Value.Activate();
        }

        public async Task Shutdown()
        {
            _repositoryConnection.Deactivate();
            // Skips shutdown when Start never reached the coordinator, rather than constructing
            // one through Value just to stop it.
            if (_lazyServiceCoordinator.IsValueCreated)
            {
                await _lazyServiceCoordinator.Value.Shutdown();
            }
        }

        private Task InstallCertificates()
        {
            var taskCompletion = new TaskCompletionSource<object>();
            // The handler is attached before Start is called, so a completion raised synchronously
            // inside Start still completes the task; an exception thrown by Start faults it
            // instead.
            _certificatesInstalled.CertificatesInstalledEventHandler += (sender, args) => taskCompletion.SetResult(null);
            try
            {
                _certificatesInstalled.Start();
            }
            catch (Exception e)
            {
                taskCompletion.SetException(e);
            }
            return taskCompletion.Task;
        }


        private void LogHardware()
        {
            var hardwareInfo = new HardwareInfo(_log.QsLogManager, _logMaster);
            try
            {
                hardwareInfo.LogHardwareInformation(UseCase.HardwareInformation, GarvovexService.Scheduler);
            }
            catch (Exception e)
            {
                _log.System.Error("Failed when logging hardware information", e);
                _log.Service.Log(UseCase.HardwareInformation, e.Message, "Hardware information", resultCode: LogConstants.UNEXPECTED_EXCEPTION_CAUGHT, errorMessage: "Failed when logging hardware information", exception: e);
                // Rethrown after logging, so Start fails before the health reporter is started.
                throw;
            }
        }
    }
}
