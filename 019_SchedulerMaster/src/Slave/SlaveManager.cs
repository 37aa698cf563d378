/*
 * Keeps an in-memory index of slave nodes keyed by id and picks the least loaded eligible slave to
 * run a task. The index is filled from the cluster client and kept in step by add, update, delete
 * and configuration notifications. Activate marks the manager active, loads all slaves, then
 * enables a five-second trigger that asks each slave to evaluate its connection; Deactivate
 * disables the trigger and empties the index. Alive messages from the static
 * SlaveResource.SlaveAlive event are routed to the matching slave. All index access goes through
 * _statusLock, which nested calls such as UpdateSlaves into UpdateSlave re-enter, as Monitor
 * allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Triggers;
using Scheduler.Communication.Service;
using Scheduler.Communication.Wrapper.Slave;
using Scheduler.Core;
using Scheduler.Core.Resource.Master;
using Scheduler.Domain.Model;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Slave
{
    using Task = System.Threading.Tasks.Task;
    internal class SlaveManager : ISlaveManager, IDisposable
    {
        private const TraceLogFacility SLAVE_MANAGEMENT = TraceLogFacility.SlaveManagement;
        private readonly ILogScope _log;
        private readonly IClock _clock;
        private readonly IMetrics _metrics;
        private readonly IClusterClient _clusterClient;
        /// <summary>
        /// Gates EvaluateAllConnections; set by Activate.
        /// </summary>
        private bool _active;
        private readonly Func<string, ISlaveClient> _slaveClientFactory;
        private readonly IntervalTrigger _slaveEvaluationTrigger;
        private readonly CancellationTokenSource _cts;
        private bool _disposed;
        private readonly INodeConfig _nodeConfig;

        private readonly object _statusLock = new object();
        /// <summary>
        /// Slaves keyed by their SchedulerService id; guarded by _statusLock.
        /// </summary>
        private readonly Dictionary<Guid, Slave> _slaveIndex = new Dictionary<Guid, Slave>();

        public SlaveManager(ILogScope logScope, IClock clock, Func<string, ISlaveClient> slaveClientFactory,
            IMetrics metrics, IClusterClient clusterClient, INodeConfig nodeConfig)
        {
            _log = logScope.SubScope(GetType());
            _clock = clock;
            _metrics = metrics;
            _slaveClientFactory = slaveClientFactory;
            _clusterClient = clusterClient;
            _cts = new CancellationTokenSource();
            _nodeConfig = nodeConfig;

            // The trigger is bound to the token of _cts, and Dispose disposes both together.
            _slaveEvaluationTrigger = new IntervalTrigger(_cts.Token, _log.QsLogManager);

            try
            {
                // Fires every five seconds once enabled; it stays disabled until Activate has
                // loaded the slaves.
                _slaveEvaluationTrigger.Interval = TimeSpan.FromSeconds(5);
                _slaveEvaluationTrigger.Enabled = false;
                _slaveEvaluationTrigger.RegisterAction(EvaluateAllConnections);

                SlaveResource.SlaveAlive += AliveReceived;
            }
            catch (Exception)
            {
                // Clean up
                _slaveEvaluationTrigger.Dispose();
                throw;
            }
        }

        public List<Slave> GetAll()
        {
            lock (_statusLock)
            {
                // Returns a copy, so callers can iterate without holding the lock while the index
                // changes.
                return _slaveIndex.Values.ToList();
            }
        }

        public Slave Get(Guid slaveId)
        {
            lock (_statusLock)
            {
                return _slaveIndex.TryGetValue(slaveId, out Slave slave) ? slave : null;
            }
        }

        public async Task Activate()
        {
            _log.System.Info("Activating");

            lock (_statusLock)
            {
                // Set before loading so that EvaluateAllConnections does its work once the trigger
                // is enabled below.
                _active = true;
            }

            await UpdateSlaves();
            // Enabled only after the first load completes, so the first evaluation sees the loaded
            // slaves.
            _slaveEvaluationTrigger.Enabled = true;
        }

        public Task Refresh()
        {
            return UpdateSlaves();
        }

        public Task Deactivate()
        {
            lock (_statusLock)
            {
                _slaveEvaluationTrigger.Enabled = false;
                _slaveIndex.Clear();
            }

            // Nothing here is asynchronous, so an already completed task is returned.
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Added and updated schedulers both re-fetch the service from the cluster and add or
        /// update its slave entry.
        /// </summary>
        public Task SchedulerAdded(Guid schedulerServiceId)
        {
            return UpdateSlave(schedulerServiceId);
        }

        public Task SchedulerUpdated(Guid schedulerServiceId)
        {
            return UpdateSlave(schedulerServiceId);
        }

        public Task SchedulerDeleted(Guid slaveId)
        {
            RemoveSlave(slaveId);
            return Task.FromResult<object>(null);
        }

        public async Task ServerNodeConfigurationUpdated(Guid serverNodeConfigurationId)
        {
            _log.System.TraceInfo(SLAVE_MANAGEMENT, $"Received server node configuration update for Id: {serverNodeConfigurationId}");

            var slave = default(Slave);
            
            lock (_statusLock)
            {
                _log.System.Info($"Found slaves: {string.Join(", ", _slaveIndex.Values.Select(x => x.HostName))}");
                // Matches by server node configuration id rather than slave id; null when none
                // matches, and then nothing is refreshed.
                slave = _slaveIndex.Values.FirstOrDefault(x => x.Info.ServerNodeConfiguration.ID == serverNodeConfigurationId);
            }

            _log.System.TraceInfo(SLAVE_MANAGEMENT, $"Mapped server node configuration update to slave: {slave?.HostName}");

            if (slave != null)
            {
                // The refresh runs outside the lock because C# does not allow await inside a lock
                // block.
                await UpdateSlave(slave.Id);
            }
        }

        /// <summary>
        /// Returns the least loaded slave that is enabled, alive and accepts the task, or null when
        /// none qualifies; the reason each slave was rejected is collected for the log.
        /// </summary>
        public async Task<Slave> GetExecutionSlave(ITask task, CancellationToken? cancellation)
        {
            var potentialSlaves = new List<Slave>();
            var errorMessages = new List<string>();

            var slaves = default(List<Slave>);
            lock (_statusLock)
            {
                // Works on a snapshot so the awaited CanExecuteTask calls below run without the
                // lock.
                slaves = GetAll();
            }

            if (slaves.Count == 0)
            {
                errorMessages.Add("No slave-nodes found");
            }

            foreach (var slave in slaves)
            {
                // Sits before the try, so whatever it throws leaves the method instead of only
                // disqualifying one slave.
                TaskUtil.CancelIfRequested(cancellation, "Execution slave request cancelled");
                try
                {
                    _log.System.TraceInfo(SLAVE_MANAGEMENT, "Getting slave service");

                    // Checks run in order: enabled flag, alive status, then the remote
                    // CanExecuteTask call. Each failure records a message and moves on to the next
                    // slave.
                    if (!slave.IsEnabled)
                    {
                        var message = string.Format(CultureInfo.InvariantCulture, "Slave-node {0} is disabled and cannot run task {1}", slave.HostName,
                            task.Name);
                        _log.System.TraceInfo(SLAVE_MANAGEMENT, message);
                        errorMessages.Add(message);
                        continue;
                    }

                    _log.System.TraceInfo(SLAVE_MANAGEMENT, $"Verifying that slave is alive");
                    if (!slave.GetStatus().IsAlive)
                    {
                        var message = string.Format(CultureInfo.InvariantCulture, "Slave-node {0} is not alive and cannot run task {1}", slave.HostName,
                            task.Name);
                        _log.System.TraceInfo(SLAVE_MANAGEMENT, message);
                        errorMessages.Add(message);
                        continue;
                    }

                    _log.System.TraceInfo(SLAVE_MANAGEMENT, "Verifying that slave can execute task");
                    var response = await slave.CanExecuteTask(task.ID, cancellation);
                    if (response is null)
                    {
                        var message = string.Format(CultureInfo.InvariantCulture, "Slave-node {0} cannot run task {1}, did not respond.", slave.HostName,
                            task.Name);
                        _log.System.TraceInfo(SLAVE_MANAGEMENT, message);
                        errorMessages.Add(message);
                        continue;
                    }

                    if (!response.CanExecuteTask)
                    {
                        var message = string.Format(CultureInfo.InvariantCulture, "Slave-node {0} cannot run task {1}. Message: {2}", slave.HostName,
                            task.Name, response.ErrorMessage);
                        _log.System.TraceInfo(SLAVE_MANAGEMENT, message);
                        errorMessages.Add(message);
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    // Any exception from one slave's checks only removes that slave from the
                    // candidates.
                    var message = string.Format(CultureInfo.InvariantCulture, "Slave-node {0} disregarded for task {1}. Exception message: {2}",
                        slave.HostName, task.Name, exception.Message);
                    _log.System.TraceInfo(SLAVE_MANAGEMENT, message);
                    errorMessages.Add(message);
                    continue;
                }

                potentialSlaves.Add(slave);
            }

            if (potentialSlaves.Count < 1)
            {
                LogErrorMessages(errorMessages);
                return null;
            }

            // Starts at int.MaxValue so any smaller load wins; e.g. loads 3, 1 and 5 leave the
            // slave with load 1.
            var lowestLoad = new CurrentLoad { Load = int.MaxValue };
            potentialSlaves.ForEach(potentialSlave =>
            {
                var load = potentialSlave.GetCurrentLoad();
                if (load.Load < lowestLoad.Load)
                {
                    lowestLoad = load;
                }

                // Slaves reporting int.MaxValue never win the < test, so this takes one of them
                // while nothing better has been found; when all report int.MaxValue, the last one
                // in the list is chosen.
                if (load.Load == int.MaxValue && lowestLoad.Load == int.MaxValue)
                {
                    lowestLoad = load;
                }

            });

            // The winner is looked up again by the Id in its load report.
            var slaveWithLowestLoad = potentialSlaves.Find(slave => slave.Id == lowestLoad.Id);
            // The chosen slave is logged only when the legacy load balancing behavior is disabled.
            if (_nodeConfig.AppConfig.DisableLegacyLoadBalancingBehavior)
            {
                var message = string.Format(CultureInfo.InvariantCulture, "Slave-node {0} chosen.", slaveWithLowestLoad.HostName);
                _log.System.Info(message);
            }
            return slaveWithLowestLoad;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing; managed resources are disposed only
        /// when called with true.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    _slaveEvaluationTrigger?.Dispose();
                    _cts?.Dispose();
                }
            }
        }

        private DefinitionEnum? RequiredRoleDefinitionByTaskType(ITask task)
        {
            return task.TaskType switch
            {
                _ => null
            };
        }

        private void LogErrorMessages(IEnumerable<string> errors)
        {
            if (_log.System.DebugIsEnabled)
            {
                return;
            }

            //Not using log levels below Info as we want this to be logged whatever level is used.
            foreach (var error in errors)
            {
                _log.System.Info(error);
            }
        }

        private void EvaluateAllConnections()
        {
            try
            {
                lock (_statusLock)
                {
                    // Does nothing until Activate; the lock keeps the index from changing during
                    // the loop.
                    if (!_active) return;

                    foreach (var slave in _slaveIndex.Values)
                    {
                        slave.EvaluateConnection();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged as a warning rather than thrown out of the trigger's
                // action.
                _log.System.Warn("Failed in EvaluateAllConnections with exception", ex);
            }
        }

        private void AliveReceived(object sender, SlaveAliveEventArgs e)
        {
            // Null arguments and unknown slave ids are ignored.
            if (e == null) return;

            lock (_statusLock)
            {
                var slave = Get(e.SlaveId);
                if (slave == null) return;

                slave.AliveReceived(e.Load);
            }
        }

        private async Task UpdateSlaves()
        {
            var slaveInfos = await _clusterClient.GetAllSchedulerSlaves();
            // Keyed by id for membership tests; ToDictionary throws on a duplicate id, before
            // anything in the index changes.
            var slaveInfoIndex = slaveInfos.ToDictionary(x => x.ID);

            // One lock spans both passes, so readers see either the old set or the full new set.
            // The removal list is materialized first because the dictionary cannot be changed
            // while its Values are being enumerated.
            lock (_statusLock)
            {
                // Remove slaves not in the current set
                foreach (var slave in _slaveIndex.Values.Where(x => !slaveInfoIndex.ContainsKey(x.Id)).ToList())
                    RemoveSlave(slave.Id);

                // Add or update slaves from the current set
                foreach (var slaveInfo in slaveInfoIndex.Values)
                    UpdateSlave(slaveInfo);
            }
        }

        /// <summary>
        /// Fetches one service from the cluster and applies it; the overload below ignores a null
        /// result.
        /// </summary>
        private async Task UpdateSlave(Guid slaveId)
        {
            UpdateSlave(await _clusterClient.GetScheduler(slaveId));
        }

        private void UpdateSlave(SchedulerService slaveInfo)
        {
            _log.System.TraceInfo(SLAVE_MANAGEMENT, $"Updating slave: {slaveInfo?.ServerNodeConfiguration?.HostName}");

            if (slaveInfo == null) return;

            // A service whose node configuration has scheduling switched off is dropped from the
            // index instead of being updated.
            if (slaveInfo.ServerNodeConfiguration?.SchedulerEnabled == false)
            {
                RemoveSlave(slaveInfo.ID);
                return;
            }

            lock (_statusLock)
            {
                // An existing slave gets the new info in place, so the same Slave object stays in
                // the index; an unknown id gets a new Slave built from the shared dependencies.
                if (_slaveIndex.TryGetValue(slaveInfo.ID, out Slave slave))
                {
                    slave.InfoUpdated(slaveInfo);
                }
                else
                {
                    _slaveIndex.Add(slaveInfo.ID, new Slave(_log, _clock, _metrics, slaveInfo, _slaveClientFactory, _nodeConfig));
                }
            }
        }

        private void RemoveSlave(Guid slaveId)
        {
            lock (_statusLock)
            {
                // Removing an absent id does nothing.
                if (_slaveIndex.ContainsKey(slaveId))
                {
                    _slaveIndex.Remove(slaveId);
                }
            }
        }
    }
}
