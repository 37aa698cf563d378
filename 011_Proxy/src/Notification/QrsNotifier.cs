/*
 * Keeps the repository's notification registrations pointed at the proxy's current listen endpoint
 * and passes each posted change on to NotificationEvent subscribers. RegisterProxyListeners builds
 * the endpoint URL from host name, REST listen port and REST root. When that URL differs from the
 * last one, it drops the old handles and registers every followed object type again.
 * HandleNotifications starts the registrations over when the repository reports that it started,
 * then raises the event for each change, the start notice included. _lock guards _handles and
 * _endpoint, while the REST calls run outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Proxy.Domain.Model;
using Proxy.Settings;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Logging;

namespace Proxy.Notification
{
    /// <summary>
    /// Registers the proxy's notified endpoint with the local repository for the object types the
    /// proxy follows, and raises NotificationEvent for each change the repository posts back.
    /// </summary>
    [IoCSingleton]
    public class QrsNotifier : IQrsNotifier
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private static readonly string[] _types =
        {
            QrsNotificationConstants.ProxyServiceSettings,
            QrsNotificationConstants.VirtualProxyConfig,
            QrsNotificationConstants.ServerNodeConfiguration,
            QrsNotificationConstants.MimeType,
            QrsNotificationConstants.RepositoryStarted
        };

        private readonly object _lock = new object();
        private readonly List<string> _handles = new List<string>();
        /// <summary>
        /// The endpoint whose registrations all succeeded; null before the first registration,
        /// after UnregisterAllNotifications and after a failed registration, so the next
        /// RegisterProxyListeners call registers again.
        /// </summary>
        private string _endpoint;
        private readonly IProxyEnvironment _environment;
        private readonly IProxyConfiguration _proxyConfiguration;
        private readonly IQSLog _systemLog;

        public QrsNotifier(IProxyEnvironment environment, IProxyConfiguration proxyConfiguration, IQSLogManager logManager)
        {
            _environment = environment;
            _proxyConfiguration = proxyConfiguration;
            _systemLog = logManager.GetLogger(Facility.System, _declaringType);
        }

        public event EventHandler<NotificationEventArgs> NotificationEvent;

        public void HandleNotifications(List<ExternalChangeInfo> changeInfos)
        {
            // A null list raises no events.
            foreach (var changeInfo in changeInfos ?? new List<ExternalChangeInfo>())
            {
                // A restarted repository has forgotten the registrations.
                if (string.Equals(changeInfo.ObjectType, QrsNotificationConstants.RepositoryStarted, StringComparison.OrdinalIgnoreCase))
                {
                    // Unregistering clears _endpoint first, so the following call does not return
                    // early on the unchanged endpoint and really registers anew.
                    UnregisterAllNotifications();
                    RegisterProxyListeners();
                }

                NotificationEvent?.Invoke(this, new NotificationEventArgs(changeInfo));
            }
        }

        public void RegisterProxyListeners()
        {
            var endpoint = string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/{2}/notified",
                _environment.HostName, _proxyConfiguration.ProxySettings.ProxyService.Settings.RestListenPort, _environment.ProxyRestRoot);
            // A registration lasts: the same endpoint is registered once, another one takes the old one's place.
            lock (_lock) if (endpoint == _endpoint) return;
            // If a registration below throws, the handles added so far stay in _handles while
            // _endpoint stays null, so the next call unregisters them and starts over.
            UnregisterAllNotifications();
            foreach (var type in _types)
            {
                var handle = _environment.LocalQrsRestClient.RegisterNotificationEndpoint(type, endpoint);
                lock (_lock) _handles.Add(handle.value.ToString());
            }
            // Recorded only after every type is registered, which keeps the early-return check
            // above from skipping a half-finished registration.
            lock (_lock) _endpoint = endpoint;
            _systemLog.Info("Registered for repository notifications at " + endpoint);
        }

        public void UnregisterAllNotifications()
        {
            string[] handles;
            lock (_lock)
            {
                // Taken and cleared under the lock so the REST calls below run without holding it;
                // a handle whose unregister fails is logged and then forgotten.
                handles = _handles.ToArray();
                _handles.Clear();
                _endpoint = null;
            }

            foreach (var handle in handles)
            {
                try
                {
                    _environment.LocalQrsRestClient.UnregisterNotificationHandle(handle);
                }
                catch (Exception ex)
                {
                    _systemLog.Warn("Could not unregister notification " + handle, ex);
                }
            }
        }

        public void Dispose()
        {
            UnregisterAllNotifications();
        }
    }
}
