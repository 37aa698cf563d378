/*
 * Declares a notifier that handles lists of ExternalChangeInfo, raises NotificationEvent, and
 * registers or unregisters listeners, alongside a set of string constants.
 */
using Proxy.Domain.Model;
using System;
using System.Collections.Generic;

namespace Proxy.Notification
{
    public interface IQrsNotifier
    {
        event EventHandler<NotificationEventArgs> NotificationEvent;
        void HandleNotifications(List<ExternalChangeInfo> changeInfos);
        void RegisterProxyListeners();
        /// <summary>
        /// Dispose is declared here directly rather than inherited from IDisposable, so a using
        /// statement cannot be applied to a variable of this type.
        /// </summary>
        void Dispose();
        void UnregisterAllNotifications();
    }
    
    /// <summary>
    /// These are const values, so assemblies that use them copy the strings in at compile time and
    /// must be rebuilt to see any change.
    /// </summary>
    public static class QrsNotificationConstants
    {
        public const string ProxyServiceSettings = "PROXYSERVICE";
        public const string VirtualProxyConfig = "VIRTUALPROXYCONFIG";
        public const string ServerNodeConfiguration = "SERVERNODECONFIGURATION";
        public const string MimeType = "MIMETYPE";
        public const string RepositoryStarted = "REPOSITORY_STARTED";
    }
}
