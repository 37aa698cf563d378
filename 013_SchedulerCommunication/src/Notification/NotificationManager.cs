/*
 * Keeps object-change subscriptions with the repository in step with in-process listeners, and
 * routes incoming change notifications to them. A caller registers a listener for some object
 * types and then starts it. Each type gets one shared RepositoryRegistration, which posts a
 * repository subscription pointing at this node's notifier callback URI while it has listeners,
 * and deletes it when the last listener leaves. HandleNotifications takes batches of change infos
 * and re-registers subscriptions when the repository starts or the scheduler service changes. It
 * tells every listener about a disruption only if 30 seconds have passed since the last one was
 * handled, and passes each change to the listeners of its type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Scheduler.Communication.Service;
using Scheduler.Communication.Settings;
using Scheduler.Communication.Util;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Notification
{
    public class NotificationManager : INotificationManager
    {
        /// <summary>
        /// A disruption arriving within this time after the previous handled one is only logged.
        /// For example, one handled at t and another at t+20s is skipped, while one at t+31s is
        /// handled.
        /// </summary>
        private static readonly TimeSpan NOTIFICATION_DISRUPTION_GRACE_PERIOD = TimeSpan.FromSeconds(30);

        private readonly ILogScope _log;
        private readonly IClusterClient _clusterClient;
        private readonly IRepositoryClient _repositoryClient;

        /// <summary>
        /// Last URI resolved from the local node; it is null until Init or an update runs, or when
        /// the node has no host name. New RepositoryRegistrations start with this value.
        /// </summary>
        private string _callbackUri;
        /// <summary>
        /// End time of the last handled disruption, read and written only under _disruptionLock; it
        /// is null until the first one.
        /// </summary>
        private DateTime? _previousDisruptionHandledTime;

        /// <summary>
        /// Guards _listenerRegistrations, _repositoryRegistrations and _callbackUri. It is never
        /// held across an await or while a listener callback runs.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// RegisterListener adds entries and StopListening does not remove them, so disruptions
        /// reach every registered listener whether or not it is listening.
        /// </summary>
        private readonly List<ListenerRegistration> _listenerRegistrations = new List<ListenerRegistration>();
        /// <summary>
        /// Holds one RepositoryRegistration per object type, matched case-insensitively so the
        /// uppercased type in HandleNotifications finds types registered in any casing. Entries
        /// stay after their last listener leaves and are reused by a later StartListening.
        /// </summary>
        private readonly IDictionary<string, RepositoryRegistration> _repositoryRegistrations = new Dictionary<string, RepositoryRegistration>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Held while disruption callbacks run, and kept separate from _lock so registration and
        /// lookup stay free meanwhile. It also makes concurrent HandleNotifications calls check and
        /// update the grace-period timestamp one at a time.
        /// </summary>
        private readonly object _disruptionLock = new object();

        public NotificationManager(ILogScope logScope, IClusterClient clusterClient, IRepositoryClient repositoryClient)
        {
            _log = logScope.SubScope(GetType());
            _clusterClient = clusterClient;
            _repositoryClient = repositoryClient;
        }

        /// <summary>
        /// Only records the listener; no repository subscription exists until StartListening is
        /// called on the returned registration. A null types sequence throws from the HashSet
        /// constructor, and duplicate types collapse into one.
        /// </summary>
        public INotificationListenerRegistration RegisterListener(IEnumerable<string> types, Action<ExternalChangeInfo> notificationCallback, Action<ExternalChangeInfo> disruptionCallback)
        {
            var registration = new ListenerRegistration(this, new HashSet<string>(types), notificationCallback, disruptionCallback);
            lock (_lock)
            {
                _listenerRegistrations.Add(registration);
            }
            return registration;
        }

        /// <summary>
        /// Forces re-registration of every known type with a freshly resolved callback URI. If the
        /// node has no host name the URI stays null, and any type that already has listeners then
        /// fails with InvalidOperationException.
        /// </summary>
        public Task Init()
        {
            return UpdateRepositoryRegistrations(false);
        }

        public void HandleNotifications(List<ExternalChangeInfo> changeInfos)
        {
            foreach (var info in changeInfos)
            {
                // Lookups below use a case-insensitive dictionary comparer, so types registered in
                // any casing match. A null ObjectType throws here.
                var type = info.ObjectType.ToUpper(CultureInfo.InvariantCulture);
                // Re-registration finishes before listeners hear of the start. Wait blocks this
                // thread and rethrows any failure wrapped in AggregateException, which stops
                // processing of the rest of the batch.
                if (type == NotifierConstants.REPOSITORY_STARTED)
                {
                    UpdateRepositoryRegistrations(false).Wait();
                }
                else if (type == NotifierConstants.SCHEDULER_SERVICE)
                {
                    // Handed to TaskUtil.Separate instead of being awaited, so the loop goes on
                    // while re-registration runs. The flag makes it do nothing when the resolved
                    // URI equals the stored one.
                    TaskUtil.Separate(UpdateRepositoryRegistrations(true));
                }

                // Disruption callbacks run before the notification callbacks for the same info, so
                // listeners of these types see the disruption first.
                if (type == NotifierConstants.REPOSITORY_STARTED || type == NotifierConstants.DATABASE_RECONNECTED)
                {
                    lock (_disruptionLock)
                    {
                        if (_previousDisruptionHandledTime.HasValue && DateTime.UtcNow <= _previousDisruptionHandledTime + NOTIFICATION_DISRUPTION_GRACE_PERIOD)
                        {
                            _log.System.Debug("Skipping notification disruption handling, too soon");
                        }
                        else
                        {
                            // Cleared first so that, if an exception escapes
                            // CommunicateDisruption, the old timestamp does not throttle the next
                            // disruption.
                            _previousDisruptionHandledTime = null;
                            CommunicateDisruption(info);
                            // Stamped after all callbacks return, so the grace period counts from
                            // the end of handling, not its start.
                            _previousDisruptionHandledTime = DateTime.UtcNow;
                        }
                    }
                }

                // Every info, including the restart and reconnect types, is also forwarded to
                // listeners registered for its uppercased type.
                CommunicateNotification(type, info);
            }
        }

        /// <summary>
        /// Resolves the URI before taking the lock because the lookup is awaited. With
        /// onlyIfCallbackChanged set, an unchanged URI returns without work. Otherwise the URI is
        /// stored and every type is re-registered in parallel from a snapshot, since C# does not
        /// allow awaits inside a lock block.
        /// </summary>
        private async Task UpdateRepositoryRegistrations(bool onlyIfCallbackChanged)
        {
            var callbackUri = await GetCallbackUri();
            List<RepositoryRegistration> repositoryRegistrations;
            lock (_lock)
            {
                if (callbackUri == _callbackUri && onlyIfCallbackChanged)
                {
                    return;
                }

                _log.System.Info(FormatHelper.With("Repository notification callback URI set to: {0}", callbackUri));
                _callbackUri = callbackUri;
                repositoryRegistrations = _repositoryRegistrations.Values.ToList();
            }

            var tasks = new List<Task>();
            foreach (var repositoryRegistration in repositoryRegistrations)
            {
                tasks.Add(repositoryRegistration.UpdateRepositoryRegistration(callbackUri));
            }
            // Faults if any type fails, for example when the URI is null and a type has listeners.
            // The other types still complete their updates.
            await Task.WhenAll(tasks);
        }

        private void CommunicateNotification(string type, ExternalChangeInfo info)
        {
            // GetListeners returns a copy, so callbacks may start or stop listeners without
            // disturbing this loop. A throwing callback is logged and the remaining listeners
            // still run.
            foreach (var listener in GetListeners(type))
            {
                try
                {
                    listener.CommunicateNotification(info);
                }
                catch (Exception e)
                {
                    _log.System.Warn(FormatHelper.With("Disruption handling failure in {0}", listener), e);
                }
            }
        }

        private void CommunicateDisruption(ExternalChangeInfo info)
        {
            foreach (var listener in GetAllListeners())
            {
                try
                {
                    listener.CommunicateDisruption(info);
                }
                catch (Exception e)
                {
                    _log.System.Warn(FormatHelper.With("Disruption handling failure in {0}", listener), e);
                }
            }
        }

        /// <summary>
        /// Creates a RepositoryRegistration with the current callback URI for each type not seen
        /// before, then adds the listener to all its types at once. The task faults if any
        /// activation fails, though the listener stays added to every type.
        /// </summary>
        internal async Task StartListening(ListenerRegistration registration)
        {
            var tasks = new List<Task>();
            foreach (var type in registration.Types)
            {
                RepositoryRegistration repositoryRegistration;
                lock (_lock)
                {
                    if (!_repositoryRegistrations.TryGetValue(type, out repositoryRegistration))
                    {
                        repositoryRegistration = new RepositoryRegistration(_log, _repositoryClient, type, _callbackUri);
                        _repositoryRegistrations.Add(type, repositoryRegistration);
                    }
                }
                tasks.Add(repositoryRegistration.AddListener(registration));
            }
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Types that were never started are skipped. Each remaining type deletes its repository
        /// subscription once its last listener is removed, while its registration stays in the
        /// table.
        /// </summary>
        internal async Task StopListening(ListenerRegistration registration)
        {
            var tasks = new List<Task>();
            foreach (var type in registration.Types)
            {
                RepositoryRegistration repositoryRegistration;
                lock (_lock)
                {
                    if (!_repositoryRegistrations.TryGetValue(type, out repositoryRegistration))
                    {
                        continue;
                    }
                }
                tasks.Add(repositoryRegistration.RemoveListener(registration));
            }
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Returns null when the local node or its host name is missing. Otherwise it appends
        /// notifier/notified directly to the default scheduler service URL for that host.
        /// </summary>
        private async Task<string> GetCallbackUri()
        {
            var node = await _clusterClient.GetLocalNode();
            var hostName = node?.HostName;
            if (hostName == null)
            {
                _log.System.Warn("Could not find local node settings.");
                return null;
            }
            var uri = Garvovex.Sense.Common.Communication.URLGenerator.GetDefaultServiceURL(Garvovex.Sense.Common.Communication.ServiceType.SchedulerService, hostName);
            return FormatHelper.With("{0}notifier/notified", uri);
        }

        private List<ListenerRegistration> GetAllListeners()
        {
            lock (_lock)
            {
                // Copied under the lock so callbacks run without holding it, and concurrent
                // RegisterListener calls cannot break the iteration.
                return _listenerRegistrations.ToList();
            }
        }

        private List<ListenerRegistration> GetListeners(string type)
        {
            lock (_lock)
            {
                RepositoryRegistration registration;
                // An unknown type yields an empty list; Listeners already returns a copy.
                return _repositoryRegistrations.TryGetValue(type, out registration) ? registration.Listeners : new List<ListenerRegistration>();
            }
        }

        /// <summary>
        /// Handle returned to callers; it holds the types and the two callbacks and forwards start
        /// and stop to the owning manager. Identity is by reference, which is how
        /// RepositoryRegistration detects duplicates and removes listeners.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
        public class ListenerRegistration : INotificationListenerRegistration
        {
            private readonly NotificationManager _manager;

            private readonly Action<ExternalChangeInfo> _notificationCallback;
            private readonly Action<ExternalChangeInfo> _disruptionCallback;

            private readonly HashSet<string> _types;

            public ListenerRegistration(NotificationManager manager, IEnumerable<string> types, Action<ExternalChangeInfo> notificationCallback, Action<ExternalChangeInfo> disruptionCallback)
            {
                _manager = manager;
                _types = new HashSet<string>(types);
                _notificationCallback = notificationCallback;
                _disruptionCallback = disruptionCallback;
            }

            /// <summary>
            /// Returns a new list on each read, so callers cannot change the set.
            /// </summary>
            public List<string> Types
            {
                get { return _types.ToList(); }
            }

            public Task StartListening()
            {
                return _manager.StartListening(this);
            }

            public Task StopListening()
            {
                return _manager.StopListening(this);
            }

            /// <summary>
            /// Runs on the dispatching thread. Any exception here, including one from a null
            /// callback, is caught and logged by the manager.
            /// </summary>
            internal void CommunicateNotification(ExternalChangeInfo changeInfo)
            {
                _notificationCallback(changeInfo);
            }

            internal void CommunicateDisruption(ExternalChangeInfo changeInfo)
            {
                _disruptionCallback(changeInfo);
            }

            /// <summary>
            /// Names the failing listener in the manager's warning logs.
            /// </summary>
            public override string ToString()
            {
                return FormatHelper.With("Listener for {0}", string.Join(", ", _types));
            }
        }

        /// <summary>
        /// Owns one repository subscription for a single object type, shared by all listeners of
        /// that type. _handle is the id returned when the subscription was posted, or Guid.Empty
        /// when none exists. The semaphore runs activation, deactivation and re-registration one at
        /// a time, while _listeners is guarded by locking on itself.
        /// </summary>
        private class RepositoryRegistration
        {
            private readonly ILogScope _log;
            private readonly IRepositoryClient _repositoryClient;
            private readonly string _type;

            private string _callbackUri;
            private readonly List<ListenerRegistration> _listeners = new List<ListenerRegistration>();
            private Guid _handle = Guid.Empty;

            private readonly AsyncSemaphore _semaphore = new AsyncSemaphore(1);

            public RepositoryRegistration(ILogScope logScope, IRepositoryClient repositoryClient, string type, string callbackUri)
            {
                _log = logScope.SubScope(GetType());
                _repositoryClient = repositoryClient;
                _type = type;
                _callbackUri = callbackUri;
            }

            /// <summary>
            /// Duplicates are ignored by reference. The listener is added before Activate and stays
            /// if activation fails, so a later UpdateRepositoryRegistration retries the
            /// subscription for it. Activate does nothing if a handle already exists.
            /// </summary>
            internal async Task AddListener(ListenerRegistration listener)
            {
                lock (_listeners)
                {
                    if (!_listeners.Contains(listener))
                    {
                        _listeners.Add(listener);
                    }
                }

                try
                {
                    await Activate();
                }
                catch (Exception e)
                {
                    _log.System.Info("Failed to activate notifications", e);
                    throw;
                }
            }

            /// <summary>
            /// Removes the listener and deactivates only when none remain. Removing an unknown
            /// listener from an empty list still calls Deactivate, which does nothing without a
            /// handle.
            /// </summary>
            internal async Task RemoveListener(ListenerRegistration listener)
            {
                lock (_listeners)
                {
                    _listeners.Remove(listener);
                    if (_listeners.Count > 0)
                    {
                        return;
                    }
                }

                await Deactivate();
            }

            public List<ListenerRegistration> Listeners
            {
                get
                {
                    lock (_listeners)
                    {
                        return _listeners.ToList();
                    }
                }
            }

            /// <summary>
            /// Always drops the current subscription first, then posts a new one with the given URI
            /// if listeners exist. If the URI is null, the old handle is already gone, so the type
            /// stays unsubscribed until a later update succeeds.
            /// </summary>
            public async Task UpdateRepositoryRegistration(string callbackUri)
            {
                await _semaphore.WaitAsync();
                try
                {
                    if (_handle != Guid.Empty)
                    {
                        await SendDeactivate(_handle);
                        _handle = Guid.Empty;
                    }

                    _callbackUri = callbackUri;

                    // Read under the semaphore, so a listener added by a concurrent AddListener is
                    // covered either here or by its own Activate.
                    if (Listeners.Count > 0)
                    {
                        if (_callbackUri == null)
                        {
                            throw new InvalidOperationException("Could not activate notification, callback URI not known.");
                        }

                        var parameters = new Dictionary<string, string>
                        {
                            { "name", _type },
                        };

                        _log.System.Debug(FormatHelper.With("Registering {0} notifications to callback URI: {1}", _type, _callbackUri));
                        _handle = await _repositoryClient.PostNotification(_callbackUri, parameters);
                    }
                }
                catch (Exception e)
                {
                    _log.System.Warn(FormatHelper.With("Failed while re-registering {0} notifications to callback URI: {1}", _type, callbackUri), e);
                    throw;
                }
                finally
                {
                    _semaphore.Release();
                }
            }

            /// <summary>
            /// Posts a subscription only when listeners exist and none is active, so repeated calls
            /// from AddListener make a single repository call. Failures are logged and rethrown,
            /// leaving _handle empty.
            /// </summary>
            private async Task Activate()
            {
                await _semaphore.WaitAsync();
                try
                {
                    if (Listeners.Count > 0 && _handle == Guid.Empty)
                    {
                        if (_callbackUri == null)
                        {
                            throw new InvalidOperationException("Could not activate notification, callback URI not known.");
                        }

                        var parameters = new Dictionary<string, string>
                        {
                            { "name", _type },
                        };

                        _log.System.Debug(FormatHelper.With("Registering {0} notifications to callback URI: {1}", _type, _callbackUri));
                        _handle = await _repositoryClient.PostNotification(_callbackUri, parameters);
                    }
                }
                catch (Exception e)
                {
                    _log.System.Warn(FormatHelper.With("Failed while registering {0} notifications to callback URI: {1}", _type, _callbackUri), e);
                    throw;
                }
                finally
                {
                    _semaphore.Release();
                }
            }

            /// <summary>
            /// Rechecks the count under the semaphore because a listener may have been added after
            /// RemoveListener saw an empty list; in that case the subscription is kept. A null URI
            /// throws without clearing the handle.
            /// </summary>
            private async Task Deactivate()
            {
                await _semaphore.WaitAsync();
                try
                {
                    if (Listeners.Count == 0 && _handle != Guid.Empty)
                    {
                        if (_callbackUri == null)
                        {
                            throw new InvalidOperationException("Could not deactivate notification, callback URI not known.");
                        }

                        await SendDeactivate(_handle);
                        _handle = Guid.Empty;
                    }
                }
                finally
                {
                    _semaphore.Release();
                }
            }

            /// <summary>
            /// Errors are logged at debug level and swallowed, so callers clear _handle even when
            /// the repository delete fails.
            /// </summary>
            private async Task SendDeactivate(Guid handle)
            {
                try
                {
                    await _repositoryClient.Delete("notification?handle=" + handle);
                }
                catch (Exception e)
                {
                    _log.System.Debug("Failed to deactivate notification", e);
                }
            }
        }
    }

    /// <summary>
    /// Returned by RegisterListener; StartListening subscribes the listener's types and
    /// StopListening unsubscribes them.
    /// </summary>
    public interface INotificationListenerRegistration
    {
        Task StartListening();

        Task StopListening();
    }

    public interface INotificationManager
    {
        INotificationListenerRegistration RegisterListener(IEnumerable<string> types, Action<ExternalChangeInfo> notificationCallback, Action<ExternalChangeInfo> disruptionCallback);

        Task Init();

        void HandleNotifications(List<ExternalChangeInfo> changeInfos);
    }
}
