/*
 * Keeps the latest local scheduler, master scheduler and local engine loaded through the cluster
 * client, and tells subscribers when they change. UpdateSettings loads all three, logs a summary,
 * stores them together under one lock, then raises UpdatedEvent with the same values. Each
 * property getter reads under that lock, so it returns a reference stored by a complete update;
 * before the first update all are null. The local scheduler's settings also supply the service ID
 * and type name reported through SupplyServiceInfo.
 */
using System;
using System.Threading.Tasks;
using Scheduler.Communication.Service;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Settings
{
    public class SettingsManager : ISettingsManager, IServiceInfoSupplier
    {
        private readonly ILogScope _log;
        private readonly IClusterClient _clusterClient;

        /// <summary>
        /// Set only by UpdateSettings; null before the first call or when the lookup found nothing.
        /// </summary>
        private SchedulerService _localScheduler;
        private SchedulerService _masterScheduler;
        private EngineService _localEngine;
        /// <summary>
        /// Guards all three cached services so an update replaces them as one set.
        /// </summary>
        private readonly object _settingsLock = new object();

        public SettingsManager(ILogScope logScope, IClusterClient clusterClient)
        {
            _log = logScope.SubScope(GetType());
            _clusterClient = clusterClient;
        }

        /// <summary>
        /// Raised after the new values are stored, so handlers that read the properties see the
        /// same services that the arguments carry.
        /// </summary>
        public event EventHandler<EventArgs> UpdatedEvent;

        public string LocalHostName
        {
            get
            {
                lock (_settingsLock)
                {
                    // Null when no local scheduler has been loaded or it has no node
                    // configuration.
                    return _localScheduler?.ServerNodeConfiguration?.HostName;
                }
            }
        }

        /// <param name="serviceId">Scheduler service id.</param>
        /// <param name="serviceName">Scheduler service type.</param>
        public void SupplyServiceInfo(
            out Guid serviceId,
            out string serviceName
        )
        {
            // Goes through the locking property; with no local scheduler the ID is Guid.Empty and
            // the name is null, otherwise the name is the runtime type name of the settings
            // object.
            var settings = LocalScheduler?.Settings;
            serviceId = settings?.ID ?? Guid.Empty;
            serviceName = settings?.GetType().Name;
        }

        public async Task UpdateSettings()
        {
            // The three lookups are awaited in sequence before the lock is taken, because C# does
            // not allow await inside a lock block.
            var localScheduler = await _clusterClient.GetLocalScheduler();
            var masterScheduler = await _clusterClient.GetMasterScheduler();
            var localEngine = await _clusterClient.GetLocalEngine();
            _log.System.Info("Loaded new settings");
            _log.System.Info(FormatHelper.With("Local Scheduler: hostname={0}, type={1}, enabled={2}", 
                localScheduler?.ServerNodeConfiguration?.HostName ?? "<not found>",
                localScheduler?.Settings.SchedulerServiceType.ToString() ?? "<not found>",
                localScheduler?.ServerNodeConfiguration?.SchedulerEnabled.ToString() ?? "<not found>"));
            _log.System.Info(FormatHelper.With("Master Scheduler: hostname={0}, type={1}, enabled={2}",
                masterScheduler?.ServerNodeConfiguration?.HostName ?? "<not found>",
                masterScheduler?.Settings.SchedulerServiceType.ToString() ?? "<not found>",
                masterScheduler?.ServerNodeConfiguration?.SchedulerEnabled.ToString() ?? "<not found>"));
            _log.System.Info(FormatHelper.With("Local Engine: hostname={0}, enabled={1}",
                localEngine?.ServerNodeConfiguration.HostName ?? "<not found>",
                localEngine?.ServerNodeConfiguration.EngineEnabled.ToString() ?? "<not found>"));
            // Assigning all three in one lock keeps readers from seeing old and new values mixed.
            lock (_settingsLock)
            {
                _localScheduler = localScheduler;
                _masterScheduler = masterScheduler;
                _localEngine = localEngine;
            }
            UpdatedEvent?.Invoke(this, new EventArgs(localScheduler, masterScheduler, localEngine));
        }

        public SchedulerService LocalScheduler
        {
            get
            {
                lock (_settingsLock)
                {
                    return _localScheduler;
                }
            }
        }

        public SchedulerService MasterScheduler
        {
            get
            {
                lock (_settingsLock)
                {
                    return _masterScheduler;
                }
            }
        }

        public EngineService LocalEngine
        {
            get
            {
                lock (_settingsLock)
                {
                    return _localEngine;
                }
            }
        }

        /// <summary>
        /// Inside this class the name EventArgs means this nested type, so UpdatedEvent carries
        /// these three services and not plain System.EventArgs.
        /// </summary>
        public class EventArgs : System.EventArgs
        {
            public EventArgs(SchedulerService localScheduler, SchedulerService masterScheduler, EngineService localEngine)
            {
                LocalScheduler = localScheduler;
                MasterScheduler = masterScheduler;
                LocalEngine = localEngine;
            }

            public SchedulerService LocalScheduler { get; }
            public SchedulerService MasterScheduler { get; }
            public EngineService LocalEngine { get; }
        }
    }
}
