/*
 * Sends a heartbeat to the master and keeps the client used for it. The constructor registers
 * SendAlive on a one-second interval trigger but leaves it disabled. Activate starts load sampling
 * and enables the trigger, and Deactivate stops both. SettingsUpdated replaces the client under a
 * lock whenever the master host or local scheduler ID changes. Each tick reads that client and
 * sends either the execution count or the current CPU load. It counts consecutive failures so that
 * warnings are throttled.
 */
using System;
using System.Threading;
using Scheduler.Communication.Wrapper.Master;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Triggers;
using Scheduler.Core;

namespace Scheduler.Slave.Master
{
    /// <summary>
    /// Handles sending alive signal to master and dynamic resolution of master
    /// </summary>
    public class MasterManager : IDisposable, IMasterManager
    {
        /// <summary>
        /// Builds a master client from a host name and local scheduler ID; it is called from
        /// SettingsUpdated on each settings change.
        /// </summary>
        private readonly Func<string, Guid, IMasterClient> _clientFactory;
        private readonly ILogScope _log;
        private readonly ILoadBalanceHelper _loadBalanceHelper;
        private readonly TimeSpan _delay = TimeSpan.FromSeconds(1);
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly IntervalTrigger _intervalTrigger;
        private readonly INodeConfig _nodeConfig;
        /// <summary>
        /// Guards _client, which SettingsUpdated writes and the trigger's SendAlive reads through
        /// the Client property.
        /// </summary>
        private readonly object _configurationLock = new object();
        private IMasterClient _client;
        private bool _disposed;
        /// <summary>
        /// Consecutive failed heartbeats; it drives log throttling in SendAlive and is reset to
        /// zero after a successful send.
        /// </summary>
        private int _failureCount = 0;
        /// <summary>
        /// Last value passed to SetExecutionCount; it is sent instead of the CPU load when legacy
        /// load balancing is disabled.
        /// </summary>
        private int _executionCount = 0;


        /// <summary>Initializes a new instance of the <see cref="MasterManager" /> class.</summary>
        /// <param name="logScope">The log scope.</param>
        /// <param name="clientFactory">The client factory.</param>
        /// <param name="loadBalanceHelper">The <see cref="ILoadBalanceHelper"/>.</param>
        /// <param name="nodeConfig">The <see cref="INodeConfig"/>.</param>
        public MasterManager(ILogScope logScope, Func<string, Guid, IMasterClient> clientFactory,
            ILoadBalanceHelper loadBalanceHelper, INodeConfig nodeConfig)
        {
            _log = logScope.SubScope(GetType());
            _clientFactory = clientFactory;
            _loadBalanceHelper = loadBalanceHelper;
            _nodeConfig = nodeConfig;

            _cancellationTokenSource = new CancellationTokenSource();
            _intervalTrigger = new IntervalTrigger(_cancellationTokenSource.Token, _log.QsLogManager);
            // If configuring or registering on the trigger throws, the trigger is disposed before
            // rethrowing, so a half-built instance does not leave it running.
            try
            {
                // Don't start the trigger, only when we get client configuration from service.Activate()
                _intervalTrigger.Enabled = false;
                _intervalTrigger.Interval = _delay;
                _intervalTrigger.RegisterAction(SendAlive);
            }
            catch (Exception)
            {
                _intervalTrigger.Dispose();
                throw;
            }
        }

        /// <inheritdoc />
        public IMasterClient Client
        {
            get
            {
                lock (_configurationLock)
                {
                    return _client;
                }
            }
        }

        /// <inheritdoc />
        public void Activate()
        {
            // Load sampling starts together with the heartbeat, so CurrentLoad has a source by the
            // time SendAlive reads it in legacy mode.
            _loadBalanceHelper.Start();
            _intervalTrigger.Enabled = true;
        }

        /// <inheritdoc />
        public void SettingsUpdated(string masterHostName, Guid? localSchedulerId)
        {
            _log.System.Debug(FormatHelper.With("Creating client for (master)hostname: {0}", masterHostName));
            // A missing host name or scheduler ID sets the client to null, and SendAlive then logs
            // failures instead of sending.
            IMasterClient client = (masterHostName != null && localSchedulerId.HasValue) 
                ? _clientFactory(masterHostName, localSchedulerId.Value)
                : null;

            lock (_configurationLock)
            {
                _client = client;
            }
        }

        /// <inheritdoc />
        public void Deactivate()
        {
            _loadBalanceHelper.Stop();
            _intervalTrigger.Enabled = false;
        }

        /// <inheritdoc />
        public void SetExecutionCount(int executionCount)
        {
            _executionCount = executionCount;
        }

        private void SendAlive()
        {
            // The client is read once through the locked property, so a concurrent SettingsUpdated
            // cannot swap it partway through a send.
            var client = Client;
            if (client == null)
            {
                // Throttling: a warning is logged when the count is 0, 60, 120 and so on, and
                // debug otherwise; at the one-second interval a lasting outage warns once per 60
                // ticks.
                if (_failureCount % 60 == 0)
                {
                    _log.System.Warn("Failed to find a master, can't send alive notification.");
                }
                else
                {
                    _log.System.Debug("Failed to find a master, can't send alive notification.");
                }
                Interlocked.Increment(ref _failureCount);
                return;
            }
            try
            {
                if ((bool)_nodeConfig.AppConfig.DisableLegacyLoadBalancingBehavior)
                {
                    client.Alive(_executionCount);
                }
                else
                {
                    var load = _loadBalanceHelper.CurrentLoad;

                    // An unreadable load becomes an exception, so it takes the same failure
                    // counting and logging path as a failed send.
                    if (load == LoadBalanceHelper.CURRENTLOAD_INVALID)
                        throw new Exception("Could not obtain the current CPU load.");

                    client.Alive(load).Separate();
                }

                // The reset means the first failure after a recovery is logged as a warning
                // straight away.
                _failureCount = 0;
            }
            catch (Exception ex)
            {
                if (_failureCount % 60 == 0)
                {
                    _log.System.Warn("Failed to send alive notification to master.", ex);
                }
                else
                {
                    _log.System.Debug("Failed to send alive notification to master.", ex);
                }
                Interlocked.Increment(ref _failureCount);
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // This guard makes repeated Dispose calls do nothing.
            if (_disposed) return;

            _disposed = true;

            if (disposing)
            {
                _cancellationTokenSource?.Dispose();
                _intervalTrigger?.Dispose();
            }
        }
    }
}
