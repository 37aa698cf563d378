/*
 * Caps how many engine connections exist at once and queues the rest. Each handle from
 * GetConnectionHandle first tries AttemptEstablishConnection; otherwise it waits in a timer queue
 * whose timeout calls the handle's OnTimedOut. _reservationsCount counts slots taken. It is raised
 * before a connection is attempted and lowered by ReleaseReservation on failure, skip or release,
 * while AttemptDequeueConnections turns free slots into dequeued handles. The maximum, wait
 * timeout and engine URI can change at runtime under their own lock.
 */
using System;
using Scheduler.Domain.Model;
using Scheduler.EngineWrapper.NotifyingTimerQueue;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.EngineWrapper
{
    public class EngineConnectionManager : IEngineConnectionManager
    {
        private readonly IMetrics _metrics;
        private readonly ILogScope _log;
        private readonly IEngineSDKProvider _engineProvider;
        private TimeSpan _tryGetEngineConnectionTimeout;
        private readonly object _configurationLock = new object();
        private readonly object _reservationsLock = new object();
        private int _maxEngineConnections;
        private Uri _engineUri;
        private readonly NotifyingTimerQueue<EngineConnectionHandle> _connectionItemQueue;
        private int _reservationsCount;

        /// <summary>
        /// Defaults are four simultaneous connections and a ten-minute wait in the queue, until
        /// UpdateSchedulerConfiguration replaces them.
        /// </summary>
        private const int DEFAULT_MAX_ENGINE_CONNECTIONS = 4;
        private const int DEFAULT_TIMEOUT_IN_MINUTES = 10;

        public EngineConnectionManager(IMetrics metrics, ILogScope logScope, IEngineSDKProvider engineProvider)
            : this(metrics, logScope, engineProvider, DEFAULT_MAX_ENGINE_CONNECTIONS, TimeSpan.FromMinutes(DEFAULT_TIMEOUT_IN_MINUTES))
        {
        }

        private EngineConnectionManager(IMetrics metrics, ILogScope logScope, IEngineSDKProvider engineProvider, int defaultMaxEngineConnections, TimeSpan defaultTimeout)
        {
            _metrics = metrics;
            _log = logScope.SubScope(GetType());
            _engineProvider = engineProvider;

            _maxEngineConnections = defaultMaxEngineConnections;
            _tryGetEngineConnectionTimeout = defaultTimeout;
            _connectionItemQueue = new NotifyingTimerQueue<EngineConnectionHandle>(handler => { handler.OnTimedOut(); });
        }

        /// <summary>
        /// A null argument keeps the current value. Lowering the maximum closes nothing: going from
        /// 4 to 2 with 4 active grants no new slot until releases bring the count below 2.
        /// </summary>
        public void UpdateSchedulerConfiguration(int? maxEngineConnections = null, TimeSpan? getConnectionTimeout = null)
        {
            lock (_configurationLock)
            {
                _maxEngineConnections = maxEngineConnections ?? _maxEngineConnections;
                _tryGetEngineConnectionTimeout = getConnectionTimeout ?? _tryGetEngineConnectionTimeout;
            }
        }

        public void UpdateEngineConfiguration(Uri engineUri)
        {
            lock (_configurationLock)
            {
                _engineUri = engineUri;
            }
        }

        public int MaxEngineConnections
        {
            get
            {
                lock (_configurationLock)
                {
                    return _maxEngineConnections;
                }
            }
        }

        public TimeSpan TryGetConnectionTimeout
        {
            get
            {
                lock (_configurationLock)
                {
                    return _tryGetEngineConnectionTimeout;
                }
            }
        }

        private Uri EngineUri
        {
            get
            {
                lock (_configurationLock)
                {
                    return _engineUri;
                }
            }
        }

        public int ActiveConnections
        {
            get
            {
                lock (_reservationsLock)
                {
                    return _reservationsCount;
                }
            }
        }

        public int QueuedConnectionRequests => _connectionItemQueue.Count;

        public IEngineConnectionHandle GetConnectionHandle(IUserInfo user, string type)
        {
            // Read once so the checks and the new info use the same URI even if
            // UpdateEngineConfiguration runs meanwhile. No slot is reserved here; the handle
            // starts New.
            var engineUri = EngineUri;

            if (engineUri == null)
                throw new InvalidOperationException("EngineUri not set");
            if (!EngineUriValid(engineUri))
                throw new ArgumentException("EngineUri is invalid");

            var info = new EngineConnectionInfo(Guid.NewGuid(), engineUri, type, user);
            return new EngineConnectionHandle(this, _log, _engineProvider, _metrics, info);
        }

        internal void EnqueueHandle(EngineConnectionHandle handle)
        {
            // The timeout is read at enqueue time.
            _connectionItemQueue.Enqueue(handle, TryGetConnectionTimeout);
        }

        public bool AttemptEstablishConnection(EngineConnectionHandle handle)
        {
            var canBeEstablished = false;
            lock (_reservationsLock)
            {
                // The queue must be empty as well as a slot free, so direct attempts never jump
                // ahead of waiters. MaxEngineConnections takes the configuration lock inside the
                // reservations lock.
                if (_connectionItemQueue.Count == 0 && _reservationsCount < MaxEngineConnections)
                {
                    _reservationsCount++; // Reserve connection
                    canBeEstablished = true;
                }
            }

            if (canBeEstablished)
            {
                if (!handle.EstablishConnection())
                {
                    // A failed establish (status not New, or SDK creation threw) gives the slot
                    // back before returning false.
                    ReleaseReservation();
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        internal void AttemptDequeueConnections()
        {
            while (true)
            {
                // The slot is reserved under the lock before dequeuing, so concurrent callers
                // cannot together exceed the maximum. With max 4, 3 reserved and 2 queued, the
                // first pass reserves the fourth slot and dequeues one handle; the second pass
                // finds 4 and stops.
                lock (_reservationsLock)
                {
                    if (_connectionItemQueue.Count == 0 || _reservationsCount >= MaxEngineConnections)
                    {
                        break;
                    }
                    _reservationsCount++;
                }
                var handle = _connectionItemQueue.Dequeue();
                // A null result returns the unused reservation and ends the loop.
                if (handle == null)
                {
                    ReleaseReservation();
                    break;
                }
                // A handle that cannot use the slot returns it and calls back into this method, so
                // the loop nests.
                handle.ConnectionDequeued();
            }
        }

        internal void  ReleaseReservation()
        {
            lock (_reservationsLock)
            {
                // Not clamped at zero, so each call must match one earlier reservation.
                _reservationsCount--;
            }
        }

        private bool EngineUriValid(Uri engineUri)
        {
            Uri uri;
            // The whole address is parsed as an absolute URI; a URI that is not absolute is
            // rejected.
            return Uri.TryCreate(engineUri.OriginalString, UriKind.Absolute, out uri);
        }
    }
}
