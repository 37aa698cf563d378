/*
 * Represents one slave node on the master side. It holds the node's SchedulerService info, a
 * client built from the node's host name, an alive status and a count of assigned tasks.
 * AliveReceived, ConnectionFailed and EvaluateConnection keep the alive status current.
 * GetCurrentLoad reports either a percentage from the assigned count, when
 * DisableLegacyLoadBalancingBehavior is set, or the load from the last alive report. Task commands
 * and queries go straight to the client. _statusLock guards Info, the client and the alive status,
 * while the counter is updated through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Garvovex.Sense.Common.Configuration;

using Scheduler.Communication.Wrapper.Slave;
using Scheduler.Core;
using Scheduler.Domain.Model;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Slave
{
    using Task = System.Threading.Tasks.Task;
    public class Slave
    {
        private readonly ILogScope _log;
        private readonly IClock _clock;
        private readonly AliveStatus _aliveStatus;
        private readonly IMetrics _metrics;

        /// <summary>
        /// UTC time of the last local change to the counter, which starts the 10-second wait before
        /// AliveReceived may overwrite it.
        /// </summary>
        private DateTime _lastTaskUpdate;
        /// <summary>
        /// The counter changes in TaskAssigned and TaskRemoved only when
        /// DisableLegacyLoadBalancingBehavior is true, and in AliveReceived it is synced only under
        /// that same flag.
        /// </summary>
        private int _assignedTaskCnt;

        private readonly Func<string, ISlaveClient> _slaveClientFactory;

        private ISlaveClient _slaveClient;
        private readonly INodeConfig _nodeConfig;

        /// <summary>
        /// Guards Info, _slaveClient and _aliveStatus, because InfoUpdated and AliveReceived can
        /// replace or change them while they are being read.
        /// </summary>
        private readonly object _statusLock = new object();

        public Slave(ILogScope logScope, IClock clock, IMetrics metrics,
            SchedulerService info, Func<string, ISlaveClient> slaveClientFactory, INodeConfig nodeConfig)
        {
            _log = logScope;
            _clock = clock;
            Info = info;
            _slaveClientFactory = slaveClientFactory;
            // The client is built from the host name and is rebuilt in InfoUpdated when the host
            // name changes.
            _slaveClient = _slaveClientFactory(info.ServerNodeConfiguration.HostName);
            _aliveStatus = new AliveStatus(false, DateTime.MinValue, info.ID, Int32.MaxValue);
            _metrics = metrics;
            _nodeConfig = nodeConfig;
        }

        public SchedulerService Info { get; private set; }

        public ISlaveClient Client
        {
            get
            {
                lock (_statusLock)
                {
                    return _slaveClient;
                }
            }
        }

        public Guid Id
        {
            get
            {
                lock (_statusLock)
                {
                    return Info.ID;
                }
            }
        }

        public bool IsEnabled
        {
            get
            {
                lock (_statusLock)
                {
                    return Info.ServerNodeConfiguration.SchedulerEnabled;
                }
            }
        }

        public string HostName
        {
            get
            {
                lock (_statusLock)
                {
                    return Info.ServerNodeConfiguration.HostName;
                }
            }
        }

        public ConnectionStatus GetStatus()
        {
            lock (_statusLock)
            {
                return new ConnectionStatus
                {
                    IsAlive = _aliveStatus.IsAlive,
                    LastCheckTimestamp = _aliveStatus.Timestamp,
                    Uri = _slaveClient.Uri.ToString()
                };
            }
        }

        public CurrentLoad GetCurrentLoad()
        {
            // balance on slave-node#thread- count (old way) or ask actual slave-node for #thread load (new way)
            if (_nodeConfig.AppConfig.DisableLegacyLoadBalancingBehavior)
            {
                // The counter is read once, so the logged figures and the returned load agree.
                var assignedTaskCnt = _assignedTaskCnt;
                var maxConcurrentEngines = Info?.Settings?.MaxConcurrentEngines ?? 1;
                // Load is a percentage using integer division. For example, 3 tasks with a maximum
                // of 4 give 300 / 4 = 75, and 5 tasks give 125. A maximum below 1, or missing
                // settings, counts as 1.
                var currentLoad = assignedTaskCnt * 100 / (maxConcurrentEngines < 1 ? 1 : maxConcurrentEngines);
                _log.System.Info(string.Format(CultureInfo.InvariantCulture, "Slave-node {0} load {1} ({2}/{3})", HostName, currentLoad, assignedTaskCnt, maxConcurrentEngines));
                lock (_statusLock)
                {
                    return new CurrentLoad { Id = Id, Uri = _slaveClient?.Uri?.ToString(), Load = currentLoad };
                }
            }
            lock (_statusLock)
            {
                return new CurrentLoad
                {
                    Id = Id,
                    Uri = _slaveClient.Uri.ToString(),
                    Load = _aliveStatus.Load
                };
            }
        }


        internal void InfoUpdated(SchedulerService info)
        {
            lock (_statusLock)
            {
                // The client is rebuilt only when the host name differs. Any other change just
                // replaces Info.
                if (Info.ServerNodeConfiguration.HostName != info.ServerNodeConfiguration.HostName)
                {
                    _slaveClient = _slaveClientFactory(info.ServerNodeConfiguration.HostName);
                }
                Info = info;
            }
        }

        internal void AliveReceived(int load)
        {
            lock (_statusLock)
            {
                if (!_aliveStatus.IsAlive)
                {
                    _log.System.Warn(FormatHelper.With("Received alive notification from slave {0}, connected.", Info.ServerNodeConfiguration.HostName));
                }
                // The timestamp comes from the injected clock, which EvaluateConnection compares
                // against.
                _aliveStatus.Timestamp = _clock.Now;
                _aliveStatus.Load = load;
                _aliveStatus.IsAlive = true;
            }

            // Synchronizes counter between slavenode & master
            var assignedTaskCnt = _assignedTaskCnt;
            // The counter takes the slave's reported load only when the two differ and no local
            // change happened in the last 10 seconds. This keeps a recent assignment or removal
            // from being undone by an alive report. This check uses DateTime.UtcNow and not the
            // injected clock.
            if (_nodeConfig.AppConfig.DisableLegacyLoadBalancingBehavior
                && assignedTaskCnt != load
                && (DateTime.UtcNow - _lastTaskUpdate) > TimeSpan.FromSeconds(10))
            {
                _log.System.Debug("Synced executioncount for {0}: {1} -> {2}", Info.ServerNodeConfiguration.HostName, assignedTaskCnt, load);
                Interlocked.Exchange(ref _assignedTaskCnt, load);
            }
        }

        internal void ConnectionFailed()
        {
            lock (_statusLock)
            {
                _aliveStatus.IsAlive = false;
            }

            // The disconnect metric is recorded on every call, even when the slave was already
            // marked not alive.
            _metrics.SlaveDisconnected();
        }

        public void EvaluateConnection()
        {
            // A slave counts as lost when its last alive report is more than 10 seconds older than
            // the injected clock's now. For example, a report at t checked at t+11 s disconnects
            // it. Only a slave that is still alive is changed, so this path warns once per lapse.
            var timeout = _clock.Now.Subtract(TimeSpan.FromSeconds(10));
            if (_aliveStatus.Timestamp < timeout && _aliveStatus.IsAlive)
            {
                _log.System.Warn(FormatHelper.With("Missing alive notification from slave {0}, disconnected.",
                    Info.ServerNodeConfiguration.HostName));
                ConnectionFailed();
            }
        }

        public async Task StartTask(Guid taskId, Guid executionId, IUserInfo userInfo)
        {
            try
            {
                await _slaveClient.StartTask(taskId, executionId, userInfo);
            }
            catch (Exception e)
            {
                // A failed start marks the connection as failed and rethrows, so the caller still
                // sees the error.
                _log.System.Warn(FormatHelper.With("Failed to start task at slave {0}", Info.ServerNodeConfiguration.HostName), e);
                ConnectionFailed();
                throw;
            }
        }

        public Task StopTask(Guid taskId, Guid executionId, IUserInfo userInfo)
        {
            // Stop and the queries below go straight to the client and leave the connection state
            // unchanged.
            return _slaveClient.StopTask(taskId, executionId, userInfo);
        }

        public Task<TaskVerificationResponse> CanExecuteTask(Guid taskId, CancellationToken? cancellation)
        {
            return _slaveClient.CanExecuteTask(taskId, cancellation);
        }

        public Task<bool> TaskExecuting(Guid taskId)
        {
            return _slaveClient.TaskExecuting(taskId);
        }

        public Task<bool> SessionActive(Guid taskExecutionSessionId)
        {
            return _slaveClient.TaskExecuting(taskExecutionSessionId);
        }

        public Task<List<Guid>> ExecutingTasks()
        {
            return _slaveClient.ExecutingTasks();
        }

        public Task<List<Guid>> ActiveExecutions()
        {
            return _slaveClient.ActiveExecutions();
        }

        // Load balancing count mechanism
        public void TaskAssigned()
        {
            // Skip this code if normal full featured load balancing algorithm is used
            if (!_nodeConfig.AppConfig.DisableLegacyLoadBalancingBehavior)
                return;

            // The increment is atomic, and the timestamp delays the next sync from alive reports.
            Interlocked.Increment(ref _assignedTaskCnt);
            _lastTaskUpdate = DateTime.UtcNow;
        }

        public void TaskRemoved()
        {
            // Skip this code if normal full featured load balancing algorithm is used
            if (!_nodeConfig.AppConfig.DisableLegacyLoadBalancingBehavior)
                return;

            // A removal at a count of zero is logged instead of decremented.
            if (_assignedTaskCnt > 0)
            {
                Interlocked.Decrement(ref _assignedTaskCnt);
                _lastTaskUpdate = DateTime.UtcNow;
            }
            else
            {
                _log.System.Warn("Encountered negative task assignment count for slave {0}", Info.ServerNodeConfiguration.HostName);
            }
        }
    }
}
