/*
 * Holds the state of one engine connection request and the SDK created for it. Every status change
 * is a compare-and-set under _statusLock, so concurrent callers (request, dequeue, timeout, abort,
 * release) each learn from the bool result whether their transition won. New can move to Queued,
 * Active, AbortedInQueue or Released; Queued to Active, AbortedInQueue, TimedOut or Released;
 * Active only to Released. Any failure while creating the SDK sets FailedOpeningEngineConnection.
 */
using System;
using System.Globalization;
using Scheduler.Domain.Model;

namespace Scheduler.EngineWrapper
{
    public class EngineConnectionInfo
    {
        private readonly Uri _engineUri;
        private EngineConnectionInfoStatus _status;
        private readonly string _type;
        private readonly object _statusLock = new object();
        /// <summary>
        /// Serializes SDK creation against release, so an SDK is not disposed while being assigned
        /// and is not created after a release.
        /// </summary>
        private readonly object _engineSdkLock = new object();

        public EngineConnectionInfo(Guid id, Uri engineUri, string type, IUserInfo user = null)
        {
            Id = id;
            _engineUri = engineUri;
            _type = type;
            User = user;
            _status = EngineConnectionInfoStatus.New;
        }

        public Guid Id { get; }

        public IUserInfo User { get; }

        public IEngineSDK EngineSDK { get; private set; }

        public EngineConnectionInfoStatus Status
        {
            get
            {
                lock (_statusLock)
                {
                    return _status;
                }
            }
        }

        internal bool SetQueued()
        {
            lock (_statusLock)
            {
                if (_status != EngineConnectionInfoStatus.New)
                {
                    return false;
                }
                _status = EngineConnectionInfoStatus.Queued;
            }
            return true;
        }

        internal bool SetActive()
        {
            lock (_statusLock)
            {
                if (_status != EngineConnectionInfoStatus.New && _status != EngineConnectionInfoStatus.Queued)
                {
                    return false;
                }
                _status = EngineConnectionInfoStatus.Active;
            }
            return true;
        }

        internal bool SetAborted()
        {
            lock (_statusLock)
            {
                if (_status == EngineConnectionInfoStatus.New || _status == EngineConnectionInfoStatus.Queued)
                {
                    _status = EngineConnectionInfoStatus.AbortedInQueue;
                    return true;
                }
                return false;
            }
        }

        internal bool SetTimedOut()
        {
            lock (_statusLock)
            {
                if (_status != EngineConnectionInfoStatus.Queued)
                {
                    return false;
                }
                _status = EngineConnectionInfoStatus.TimedOut;
            }
            return true;
        }

        private bool SetReleased()
        {
            lock (_statusLock)
            {
                if (_status != EngineConnectionInfoStatus.Active && _status != EngineConnectionInfoStatus.New && _status != EngineConnectionInfoStatus.Queued)
                {
                    return false;
                }
                _status = EngineConnectionInfoStatus.Released;
            }
            return true;
        }

        public void CreateEngineConnection(IEngineSDKProvider engineProvider)
        {
            try
            {
                // This guard throws inside the try, so calling the method while not Active also
                // ends in FailedOpeningEngineConnection and a rethrow.
                if (Status != EngineConnectionInfoStatus.Active)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "Cannot create EngineConnectionInfo with Id {0} for connection with status {1}.", Id, Status));
                }
                lock (_engineSdkLock)
                {
                    // Re-checked under the SDK lock: if a release got the lock first it has set
                    // Released, and no SDK is created.
                    if (Status == EngineConnectionInfoStatus.Active)
                    {
                        // .Result blocks until the provider's task finishes; a failure arrives as
                        // an AggregateException and is rethrown by the catch below.
                        EngineSDK = engineProvider.Create(User, _engineUri, _type).Result;
                    }
                }
            }
            catch (Exception)
            {
                lock (_statusLock)
                {
                    // Set unconditionally, replacing any status, including one the guard above
                    // rejected.
                    _status = EngineConnectionInfoStatus.FailedOpeningEngineConnection;
                }
                throw;
            }
        }

        internal bool ReleaseEngineConnection()
        {
            lock (_engineSdkLock)
            {
                // Status flips to Released before disposal, so if Dispose throws the status is
                // still Released and the exception reaches the caller. False means either the
                // status forbade release or no SDK was ever made.
                if (!SetReleased()) return false;
                if (EngineSDK == null) return false;
                EngineSDK.Dispose();
                return true;
            }
        }
    }
}
