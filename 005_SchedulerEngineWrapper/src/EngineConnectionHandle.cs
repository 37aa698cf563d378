/*
 * Gives one caller a capacity-limited engine connection. RequestConnection either takes a free
 * slot from the manager at once or queues the handle. The manager later calls ConnectionDequeued
 * when a slot frees up, or OnTimedOut when the wait expires. Status lives in the
 * EngineConnectionInfo, whose guarded transitions decide which path wins when release, abort,
 * timeout and dequeue race. ReleaseConnection returns the slot and asks the manager to hand it to
 * the next waiter, and EngineConnectionUpdate tells subscribers the outcome.
 */
using System;
using System.Globalization;
using Scheduler.EngineWrapper.EventArguments;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.EngineWrapper
{
    public class EngineConnectionHandle : IEngineConnectionHandle
    {
        private readonly EngineConnectionManager _manager;
        private readonly ILogScope _log;
        private readonly IEngineSDKProvider _engineProvider;
        private readonly IMetrics _metrics;
        private readonly EngineConnectionInfo _info;

        internal EngineConnectionHandle(EngineConnectionManager manager, ILogScope logScope, IEngineSDKProvider engineProvider, IMetrics metrics, EngineConnectionInfo info)
        {
            _manager = manager;
            _log = logScope.SubScope(GetType());
            _engineProvider = engineProvider;
            _metrics = metrics;
            _info = info;
        }

        /// <summary>
        /// Raised by RequestConnection every time, by ConnectionDequeued, and by OnTimedOut only
        /// when the status really changed; release and abort raise nothing.
        /// </summary>
        public event EventHandler<EngineConnectionEventArgs> EngineConnectionUpdate;

        public Guid Id => _info.Id;

        public EngineConnectionInfoStatus Status => _info.Status;

        public IEngineSDK EngineSdk => _info.EngineSDK;

        public bool HasActiveConnection()
        {
            return _info.Status == EngineConnectionInfoStatus.Active;
        }

        public void RequestConnection()
        {
            // AttemptEstablishConnection succeeds only when nothing is queued and a slot is free,
            // so a new request never overtakes handles already waiting.
            EngineConnectionInfoStatus requestStatus;
            // Attempt to establish connection to engine instantly.
            if (_manager.AttemptEstablishConnection(this))
            {
                requestStatus = EngineConnectionInfoStatus.Active;
            }
            // Queue connection attempt
            else if (_info.SetQueued())
            {
                _manager.EnqueueHandle(this);
                requestStatus = EngineConnectionInfoStatus.Queued;
            }
            // Queueing connection failed. Response depends on current status in handle.
            else
            {
                // The status was no longer New. For example, an immediate attempt whose SDK
                // creation threw reports FailedOpeningEngineConnection, and a handle aborted
                // before requesting reports AbortedInQueue.
                requestStatus = _info.Status;
            }

            EngineConnectionUpdate?.Invoke(this, new EngineConnectionEventArgs(_info, requestStatus));
        }

        internal bool EstablishConnection()
        {
            // SetActive short-circuits: a handle that is not New or Queued gets no SDK, and on
            // false the caller gives back its reservation.
            return _info.SetActive() && EstablishEngineConnection();
        }

        public void ReleaseConnection()
        {
            try
            {
                // The reservation is returned only when a live SDK was held, even if disposing it
                // throws. A handle released from New or Queued never held one.
                if (_info.ReleaseEngineConnection())
                {
                    _manager.ReleaseReservation();
                    _metrics.EngineStopped();
                }
            }
            catch (Exception e)
            {
                _manager.ReleaseReservation();
                _metrics.EngineStopped();
                _log.System.Info(
                    string.Format(CultureInfo.InvariantCulture,
                        "Exception encountered when disposing EngineConnectionInfo for handle {0}", _info.Id), e);
            }

            // Runs on every release, including one that returned no slot.
            _manager.AttemptDequeueConnections();
        }

        public bool AbortIfQueued()
        {
            // True only from New or Queued. An aborted handle left in the queue is skipped when
            // dequeued, and its slot is returned.
            return _info.SetAborted();
        }

        public override string ToString()
        {
            return Id.ToString();
        }

        internal void OnTimedOut()
        {
            if (_info.SetTimedOut())
            {
                EngineConnectionUpdate?.Invoke(this, new EngineConnectionEventArgs(_info, EngineConnectionInfoStatus.TimedOut));
            }
        }

        internal void ConnectionDequeued()
        {
            // Entered holding a reservation from AttemptDequeueConnections. A handle that was
            // aborted, released or timed out while waiting fails SetActive and only logs.
            if (_info.SetActive())
            {
                EstablishEngineConnection();
            }
            else
            {
                if (_info.Status == EngineConnectionInfoStatus.AbortedInQueue)
                {
                    _log.System.Info(string.Format(CultureInfo.InvariantCulture,
                        "EngineConnectionInfo {0} Aborted in queue. Attempting to deque next.", _info.Id));
                }
                else if (_info.Status == EngineConnectionInfoStatus.Released)
                {
                    _log.System.Info(string.Format(CultureInfo.InvariantCulture,
                        "EngineConnectionInfo {0} released in queue. Attempting to deque next.", _info.Id));
                }
                else
                {
                    _log.System.Info(string.Format(CultureInfo.InvariantCulture,
                        "Unexpected EngineConnectionInfoStatus {0} for dequeued connection {1}, aborted. Attempting to deque next.", _info.Status, _info.Id));
                }
            }
            // Covers the skipped handle and a failed SDK creation alike: the slot goes back and
            // the manager tries the next waiter before this handle's event fires.
            if (_info.Status != EngineConnectionInfoStatus.Active)
            {
                _manager.ReleaseReservation();
                _manager.AttemptDequeueConnections();
            }
            EngineConnectionUpdate?.Invoke(this, new EngineConnectionEventArgs(_info, _info.Status));
        }

        /// <summary>
        /// Returns false on any creation failure, after CreateEngineConnection has set
        /// FailedOpeningEngineConnection. The logged count already includes this connection's
        /// reservation, e.g. 2 of 4.
        /// </summary>
        private bool EstablishEngineConnection()
        {
            try
            {
                _info.CreateEngineConnection(_engineProvider);
                _log.System.Info(string.Format(CultureInfo.InvariantCulture, "Engine connection {0} of {1} established",
                    _manager.ActiveConnections, _manager.MaxEngineConnections));
                _metrics.EngineStarted();
            }
            catch (Exception ex)
            {
                _log.System.Info(string.Format(CultureInfo.InvariantCulture, "Failed opening engine connection {0} of {1}",
                    _manager.ActiveConnections, _manager.MaxEngineConnections), ex);
                return false;
            }
            return true;
        }
    }
}
