/*
 * Switches this node's scheduler between master and slave roles to follow its settings. Activate
 * starts the master, slave and metrics REST servers, applies the current settings, then starts
 * listening for change notifications. A notification about any of four object types re-reads the
 * settings and passes the local scheduler to Update. Update compares the enabled flag and service
 * type with the values kept from the previous call, guarded by _lock, and activates or deactivates
 * only the roles whose state changed. Shutdown stops the REST engines, the listener and both
 * roles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Communication.Security;
using Scheduler.Communication.Notification;
using Scheduler.Communication.Settings;
using Scheduler.Core;
using Scheduler.Core.Resource;
using Scheduler.Domain.Model;
using Scheduler.Master;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Metrics;
using Scheduler.Monitoring.Util;

using RestApiConfigurator = Scheduler.Master.Resources.RestApiConfigurator;
using CoreRestApiConfigurator = Scheduler.Core.Resource.RestApiConfigurator;
using Scheduler.Slave;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Application
{
    public class ServiceCoordinator : IServiceCoordinator
    {
        /// <summary>
        /// Passed to Activate on each of the three REST engines started in ActivateRestEngines.
        /// </summary>
        private const int THREADING_FACTOR_PER_CORE = 2;
        private readonly ILogScope _log;
        private readonly ILogController _logController;
        private readonly INotificationManager _notificationManager;
        private readonly INotificationListenerRegistration _notificationRegistration;
        private readonly IMasterCoordinator _master;
        private readonly ISlaveCoordinator _slave;
        private readonly IMetricsController _metricsController;
        private readonly ICertSetup _certSetup;
        private readonly IRESTEngineFactory _restEngineFactory;
        private readonly ISettingsManager _settingsManager;
        private IRESTEngine _masterRestEngine;
        private IRESTEngine _slaveRestEngine;
        /// <summary>
        /// Ensures the notification manager is initialised only by the first settings update.
        /// </summary>
        private bool _notificationsInitiated;
        private bool _enabled;
        private SchedulerServiceTypeEnum? _serviceType;
        private readonly object _lock = new object();
        /// <summary>
        /// True only for the first Update call; that call passes it to the role Activate methods,
        /// and every later call passes false.
        /// </summary>
        private bool _startup = true;


        public ServiceCoordinator(ILogScope log, ILogController logController, INotificationManager notificationManager, IMasterCoordinator master, ISlaveCoordinator slave, IMetricsController metricsController, ICertSetup certSetup, IRESTEngineFactory restEngineFactory, ISettingsManager settingsManager)
        {
            _log = log.SubScope(GetType(), null, null, null, null, null, settingsManager);
            _logController = logController;
            _master = master;
            _slave = slave;
            _metricsController = metricsController;
            _certSetup = certSetup;
            _restEngineFactory = restEngineFactory;
            _settingsManager = settingsManager;
            _notificationManager = notificationManager;

            // The listener is registered here, but notifications flow only after StartListening in
            // Activate; the second callback also triggers a settings update, which is not awaited.
            _notificationRegistration = _notificationManager.RegisterListener(new List<string> { "SCHEDULERSERVICE", "ENGINESERVICE", "SERVICECLUSTER", "SERVERNODECONFIGURATION" }, OnNotification, changeInfo => UpdateSettings().Separate());
        }

        public async Task Activate()
        {
            ActivateRestEngines();
            await UpdateSettings();
            // Listening starts after the initial settings are applied, so notifications are
            // handled against a known role state.
            await _notificationRegistration.StartListening();
        }

        private void OnNotification(ExternalChangeInfo changeInfo)
        {
            try
            {
                // Upper-casing with the invariant culture makes the match case-insensitive; any
                // other object type is ignored.
                switch (changeInfo.ObjectType.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "SCHEDULERSERVICE":
                    case "ENGINESERVICE":
                    case "SERVICECLUSTER":
                    case "SERVERNODECONFIGURATION":
                        UpdateSettings().Separate();
                        break;
                }
            }
            catch (Exception e)
            {
                _log.System.Error("Unexpected exception caught when handling notification.", e); // Do not Ignore
            }
        }

        /// <summary>
        /// Every exception, including a failure from Update, is logged as a warning and not
        /// rethrown, so Activate and notification handling keep running.
        /// </summary>
        private async Task UpdateSettings()
        {
            try
            {
                await _settingsManager.UpdateSettings();
                bool initNotifications;
                lock (_lock)
                {
                    initNotifications = !_notificationsInitiated;
                }
                if (initNotifications)
                {
                    await _notificationManager.Init();
                    lock (_lock)
                    {
                        _notificationsInitiated = true;
                    }
                }
                var newScheduler = _settingsManager.LocalScheduler;
                await Update(newScheduler);
            }
            catch (Exception e)
            {
                _log.System.Warn("Failed to retrieve settings for local scheduler", e);
            }
        }

        /// <summary>
        /// A null scheduler counts as disabled with no service type, so both roles end up
        /// deactivated.
        /// </summary>
        private async Task Update(SchedulerService localScheduler)
        {
            if (localScheduler != null)
            {
                _logController.SetLogLevel(localScheduler.Settings.LogVerbosity);
            }

            var enabled = localScheduler?.ServerNodeConfiguration.SchedulerEnabled ?? false;

            SchedulerServiceTypeEnum? newServiceType = localScheduler?.Settings.SchedulerServiceType;

            bool startup;
            SchedulerServiceTypeEnum? oldServiceType;
            bool isEnabledUpdated;
            bool isServiceTypeUpdated;
            // Reads and replaces the previous state in a single locked step, so each change is
            // detected by exactly one call.
            lock (_lock)
            {
                startup = _startup;
                _startup = false;

                oldServiceType = _serviceType;

                isEnabledUpdated = enabled != _enabled;
                _enabled = enabled;

                isServiceTypeUpdated = newServiceType != _serviceType;
                _serviceType = newServiceType;
            }

            // Nothing changed, so no role is touched.
            if (isEnabledUpdated == false && isServiceTypeUpdated == false)
            {
                await Task.FromResult<object>(null);
                return;
            }

            if (isServiceTypeUpdated)
            {
                var auditMessage = "Scheduler type updated (old>new): {0}>{1}".With(oldServiceType, newServiceType);
                _log.Audit.LogSettingsChange(auditMessage, localScheduler?.Settings);
            }

            // Disabling deactivates both roles whatever the type; the stored type is still
            // updated, and re-enabling activates the roles of the stored type.
            if (isEnabledUpdated && _enabled == false)
            {
                var tasks = new List<Task>();
                tasks.Add(_master.Deactivate());
                tasks.Add(_slave.Deactivate());
                await Task.WhenAll(tasks);
                return;
            }

            // Still disabled with only the type changed: the new type is stored and applied on
            // re-enabling.
            if (enabled == false)
            {
                return;
            }

            // When just re-enabled, no role was active before.
            SchedulerServiceTypeEnum? oldActiveType = isEnabledUpdated ? null : oldServiceType;

            var workerThreads = new List<Task>();
            // Example with the scheduler still enabled: old Master and new MasterAndSlave keep the
            // master (IsMaster is true both times) and activate only the slave. On re-enabling as
            // Slave, oldActiveType is null, so only the slave is activated.
            if (isServiceTypeUpdated || isEnabledUpdated)
            {
                if (!oldActiveType.IsMaster() && newServiceType.IsMaster())
                {
                    workerThreads.Add(_master.Activate(startup));
                }
                if (oldActiveType.IsMaster() && !newServiceType.IsMaster())
                {
                    workerThreads.Add(_master.Deactivate());
                }
                if (!oldActiveType.IsSlave() && newServiceType.IsSlave())
                {
                    workerThreads.Add(_slave.Activate(startup));
                }
                if (oldActiveType.IsSlave() && !newServiceType.IsSlave())
                {
                    workerThreads.Add(_slave.Deactivate());
                }
            }

            // An empty list completes at once.
            await Task.WhenAll(workerThreads);
        }


        /// <summary>
        /// The nested finally blocks make each later step run even when an earlier engine
        /// deactivation throws; the exception that escapes is logged as a warning and not rethrown.
        /// </summary>
        public async Task Shutdown()
        {
            try
            {
                try
                {
                    _masterRestEngine?.Deactivate();
                }
                finally
                {
                    try
                    {
                        _slaveRestEngine?.Deactivate();
                    }
                    finally
                    {
                        _metricsController.DeactivateRESTEnginge();
                        // The listener and both roles are stopped concurrently, and all three are
                        // awaited.
                        await Task.WhenAll(_notificationRegistration.StopListening(), _master.Shutdown(), _slave.Shutdown());
                    }
                }
            }
            catch (Exception e)
            {
                _log.System.Warn("Failure during shutdown", e);
            }
        }

        /// <summary>
        /// For the master and slave servers in turn it ensures a certificate on the port, creates
        /// the engine, registers its routes and activates it; the metrics server is started last.
        /// </summary>
        public void ActivateRestEngines()
        {
            // Make sure to initialize certificate if not present.
           _certSetup.InstallSSLIfNotPresent(CoreRestApiConfigurator.Master.Port);

            //Start master rest server
            _masterRestEngine = CoreRestApiConfigurator.Master.CreateEngine(_restEngineFactory, "Scheduler Master REST Server");
            CoreRestApiConfigurator.Master.RegisterRoutes(_masterRestEngine);
            _masterRestEngine.Activate(THREADING_FACTOR_PER_CORE);

            //Make sure to initialize certificate if not present.
            _certSetup.InstallSSLIfNotPresent(CoreRestApiConfigurator.Slave.Port);

            //Start slave rest server
            _slaveRestEngine = CoreRestApiConfigurator.Slave.CreateEngine(_restEngineFactory, "Scheduler Slave REST Server");
            CoreRestApiConfigurator.Slave.RegisterRoutes(_slaveRestEngine);
            _slaveRestEngine.Activate(THREADING_FACTOR_PER_CORE);

            // Start metrics rest server
            _metricsController.InitiateRESTEngine();
            RestApiConfigurator.Monitor.RegisterRoutes(_metricsController.RestEngine);
            _metricsController.ActivateRESTEngine(THREADING_FACTOR_PER_CORE);
        }
    }
}
