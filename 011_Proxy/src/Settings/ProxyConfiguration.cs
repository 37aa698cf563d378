namespace Proxy.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    using Domain.Model;

    using Garvovex.Sense.Common.Ioc.Attributes;
    using Garvovex.Sense.ExtendedFramework.Attributes;
    using Garvovex.Sense.ExtendedFramework.Reflection;
    using Garvovex.Sense.ExtendedFramework.Extensions;
    using Ioc;

    using Garvovex.Sense.Logging;

    using Garvovex.Sense.Communication.Security;

    using SessionEstablishment;

    /// <summary>
    /// Class ProxyConfiguration.
    /// </summary>
    [IoCSingleton]
    public class ProxyConfiguration : IProxyConfiguration
    {
        /// <summary>
        /// The declaring type
        /// </summary>
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;

        /// <summary>
        /// The rest listen port property name
        /// </summary>
        private static readonly string _restListenPortPropertyName =
            ReflectionSupport.GetMemberName(
                (Expression<Func<object>>)
                (() => ((ProxyServiceSettings)null).RestListenPort));

        /// <summary>
        /// The is rest listen port property
        /// </summary>
        private static readonly Func<PropertyInfo, bool> _isRestListenPortProperty =
            prop => prop.Name == _restListenPortPropertyName;

        /// <summary>
        /// The is tag property
        /// </summary>
        private static readonly Func<PropertyInfo, bool> _isTagProperty = prop => prop.PropertyType == typeof(List<Tag>);

        /// <summary>
        /// The is log verbosity property
        /// </summary>
        private static readonly Func<PropertyInfo, bool> _isLogVerbosityProperty =
            prop => prop.DeclaringType == typeof(ProxyServiceSettingsLogVerbosity);

        /// <summary>
        /// The is load balancing property
        /// </summary>
        private static readonly Func<PropertyInfo, bool> _isLoadBalancingProperty =
            prop => prop.PropertyType == typeof(List<ServerNodeConfiguration>)
                    || prop.DeclaringType == typeof(ServerNodeConfiguration);

        /// <summary>
        /// The update settings lock object
        /// </summary>
        private readonly object _updateSettingsLockObject = new object();

        /// <summary>
        /// The virtual proxy repository
        /// </summary>
        private readonly IVirtualProxyRepository _virtualProxyRepository;

        /// <summary>
        /// The cert setup
        /// </summary>
        private readonly ICertSetup _certSetup;

        /// <summary>
        /// The qs log manager
        /// </summary>
        private readonly IQSLogManager _qsLogManager;

        /// <summary>
        /// The root scope for all lifetime scopes
        /// </summary>
        private readonly ITreeLifetimeScope _rootScope;

        /// <summary>
        /// The system privileges
        /// </summary>
        private readonly Garvovex.Sense.Common.Security.Privileges.ISystemPrivileges _systemPrivileges;

        /// <summary>
        /// The system log
        /// </summary>
        private readonly IQSLog _systemLog;

        /// <summary>
        /// The proxy settings
        /// </summary>
        private volatile IProxySettings _proxySettings;

        /// <summary>
        /// The lifetime scope containing proxy settings dependencies
        /// <para>Will be disposed when settings (may) change</para>
        /// </summary>
        private volatile ITreeLifetimeScope _currentSettingsScope;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyConfiguration" /> class.
        /// </summary>
        /// <param name="virtualProxyRepository">The virtual proxy repository.</param>
        /// <param name="certSetup">The cert setup.</param>
        /// <param name="qsLogManager">The qs log manager.</param>
        /// <param name="rootScope">The root scope.</param>
        /// <param name="logManager">The QS log manager.</param>
        /// <param name="systemPrivileges">The system privileges.</param>
        /// <exception cref="System.ArgumentNullException">virtualProxyRepository
        /// or
        /// certSetup
        /// or
        /// qsLogManager
        /// or
        /// logManager
        /// or
        /// systemPrivileges</exception>
        /// <exception cref="System.ArgumentNullException">rootScope</exception>
        public ProxyConfiguration(
            IVirtualProxyRepository virtualProxyRepository,
            ICertSetup certSetup,
            IQSLogManager qsLogManager,
            ITreeLifetimeScope rootScope,
            IQSLogManager logManager,
            Garvovex.Sense.Common.Security.Privileges.ISystemPrivileges systemPrivileges)
        {
            if (virtualProxyRepository == null)
            {
                throw new ArgumentNullException(nameof(virtualProxyRepository));
            }

            if (certSetup == null)
            {
                throw new ArgumentNullException(nameof(certSetup));
            }

            if (qsLogManager == null)
            {
                throw new ArgumentNullException(nameof(qsLogManager));
            }

            if (rootScope == null)
            {
                throw new ArgumentNullException(nameof(rootScope));
            }

            if (logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }

            if (systemPrivileges == null) throw new ArgumentNullException(nameof(systemPrivileges));

            _virtualProxyRepository = virtualProxyRepository;

            _certSetup = certSetup;

            _qsLogManager = qsLogManager;
            _rootScope = rootScope;

            _systemPrivileges = systemPrivileges;
            _systemLog = logManager.GetLogger(Facility.SENSE_PROXY_SERVICE, _declaringType);
        }

        /// <summary>
        /// Gets the current settings scope.
        /// </summary>
        /// <value>The current settings scope.</value>
        public ITreeLifetimeScope CurrentSettingsScope => _currentSettingsScope;

        /// <summary>
        /// Gets the proxy settings.
        /// </summary>
        /// <value>The proxy settings.</value>
        public IProxySettings ProxySettings => _proxySettings;

        /// <summary>
        /// Determines whether [is bootstrap required] [the specified new settings].
        /// </summary>
        /// <param name="newSettings">The new settings.</param>
        /// <returns><c>true</c> if [is bootstrap required] [the specified new settings]; otherwise, <c>false</c>.</returns>
        public bool IsBootstrapRequired(IProxySettings newSettings)
        {
            // Administrators never trigger a bootstrap, and neither does the first settings load,
            // because there is nothing yet to compare against.
            if (_systemPrivileges.IsAdministrator() || _proxySettings == null)
            {
                return false;
            }

            // Only differing properties marked with RequiresBootstrapAttribute count; any other
            // difference leaves this false.
            return _proxySettings.ProxyService.Settings.Difference(newSettings.ProxyService.Settings)
                .Any(prop => prop.IsDefined(typeof(RequiresBootstrapAttribute)));
        }

        /// <summary>
        /// Determines whether [restart is required] [the specified new settings].
        /// </summary>
        /// <param name="newSettings">The new settings.</param>
        /// <param name="restListenPortChanged">out variable indicating if the reconnect is due to changes in the rest port</param>
        /// <returns><c>true</c> if [restart is required] [the specified new settings]; otherwise, <c>false</c>.</returns>
        public bool IsRestartRequired(IProxySettings newSettings, out bool restListenPortChanged)
        {
            IEnumerable<SettingsChangeType> changedSettings;
            // This runs the same comparison UpdateSettings uses, but only reports; nothing is
            // applied here.
            bool stopRequired = GetChangedSettings(newSettings, out changedSettings);

            // This is true only when the port changed and settings already existed; on the first
            // load the change list is empty, so this stays false.
            restListenPortChanged = changedSettings.Contains(SettingsChangeType.RestListenPort);

            return stopRequired;
        }

        /// <summary>
        /// Updates the settings.
        /// </summary>
        /// <param name="newSettings">The new settings.</param>
        /// <exception cref="System.ArgumentNullException">newSettings</exception>
        public void UpdateSettings(IProxySettings newSettings)
        {
            if (newSettings == null)
            {
                _systemLog.Error("Updating proxy settings with <null>");
                throw new ArgumentNullException(nameof(newSettings));
            }

            // The lock serializes updates, so two callers cannot interleave in-place edits of the
            // shared settings with a full swap in ResetProxySettings.
            lock (_updateSettingsLockObject)
            {
                HandleProxySettingsChanges(newSettings);
            }
        }

        /// <summary>
        /// Collects the types of settings that changed compared to the specified new settings.
        /// </summary>
        /// <param name="newProxySettings">The new settings.</param>
        /// <param name="changedSettingsTypes">The changed settings types</param>
        /// <returns>
        ///   <c>true</c> if a restart is required for the specified new settings; otherwise, <c>false</c>.
        /// </returns>
        private bool GetChangedSettings(IProxySettings newProxySettings, out IEnumerable<SettingsChangeType> changedSettingsTypes)
        {
            // Each change type is added at most once, in the order it is first met while walking
            // the differences; the flags below guard against duplicates.
            IList<SettingsChangeType> changedSettings = new List<SettingsChangeType>();

            bool restListenPortChange = false;
            bool tagChange = false;
            bool loadBalancingChange = false;
            bool logVerbosityChange = false;

            bool stopRequired = false;

            // With no current settings there is nothing to diff, so a full restart is always
            // reported and the change list stays empty.
            if (_proxySettings != null)
            {
                foreach (PropertyInfo prop in _proxySettings.ProxyService.Settings.Difference(
                    newProxySettings.ProxyService.Settings))
                {
                    // The order of checks matters: a property that matches tag, load balancing or
                    // log verbosity is handled in place and never reaches the catch-all branch
                    // that forces a restart.
                    if (_isTagProperty(prop))
                    {
                        if (!tagChange)
                        {
                            changedSettings.Add(SettingsChangeType.Tag);
                        }
                        tagChange = true;
                    }
                    else if (_isLoadBalancingProperty(prop))
                    {
                        if (!loadBalancingChange)
                        {
                            changedSettings.Add(SettingsChangeType.LoadBalancing);
                        }
                        loadBalancingChange = true;
                    }
                    else if (_isLogVerbosityProperty(prop))
                    {
                        if (!logVerbosityChange)
                        {
                            changedSettings.Add(SettingsChangeType.LogVerbosity);
                        }
                        logVerbosityChange = true;
                    }
                    else
                    {
                        // Any other differing property forces a restart. The REST listen port is
                        // also recorded as a change type so callers can tell why the restart
                        // happened.
                        if (_isRestListenPortProperty(prop))
                        {
                            if (!restListenPortChange)
                            {
                                changedSettings.Add(SettingsChangeType.RestListenPort);
                            }
                            restListenPortChange = true;
                        }
                        stopRequired = true;
                    }
                }

                // The central repository URI comes from the central node's host name, not from the
                // settings object, so it is compared on its own. A host name change always forces
                // a restart.
                if (newProxySettings.CentralRepositoryUri != _proxySettings.CentralRepositoryUri)
                {
                    changedSettings.Add(SettingsChangeType.CentralNodeUri);
                    stopRequired = true;
                }
            }
            else
            {
                stopRequired = true;
            }

            changedSettingsTypes = changedSettings;
            return stopRequired;
        }

        /// <summary>
        /// Handles the changes in the specified new proxy settings.
        /// </summary>
        /// <param name="newProxySettings">The new proxy settings.</param>
        private void HandleProxySettingsChanges(IProxySettings newProxySettings)
        {
            IEnumerable<SettingsChangeType> changedSettingsTypes;
            // When GetChangedSettings already demands a restart, the loop below exits on its first
            // pass and no in-place handler runs.
            bool restartRequired = GetChangedSettings(newProxySettings, out changedSettingsTypes);

            foreach (SettingsChangeType changedSetting in changedSettingsTypes)
            {
                // Once any handler reports failure, the remaining change types are skipped,
                // because the full reset will apply them anyway.
                if (restartRequired)
                {
                    break;
                }

                // RestListenPort and CentralNodeUri are never handled here, because they only
                // appear alongside a restart request.
                switch (changedSetting)
                {
                    case SettingsChangeType.Tag:
                        restartRequired = HandlePropertyTagsChanged(newProxySettings);
                        break;
                    case SettingsChangeType.LogVerbosity:
                        restartRequired = HandlePropertyLogVerbosityChanged(newProxySettings);
                        break;
                    case SettingsChangeType.LoadBalancing:
                        restartRequired = HandlePropertyLoadBalancingChanged(newProxySettings);
                        break;
                }
            }

            // After a full restart the old settings object is replaced. Without a restart, the
            // in-place handlers have already changed the current object.
            if (restartRequired)
            {
                ResetProxySettings(newProxySettings);
                _systemLog.Info("Proxy settings updated (restart)");
            }
            else
            {
                _systemLog.Info("Proxy settings updated (no restart)");
            }
        }

        /// <summary>
        /// Handles the property tags changed.
        /// </summary>
        /// <param name="newSettings">The new settings.</param>
        private bool HandlePropertyTagsChanged(IProxySettings newSettings)
        {
            // This returns true when some current virtual proxy is missing from the new settings,
            // which makes the caller fall back to a full reset. Proxies that appear only in the
            // new settings are not detected here.
            bool failedToHandle = false;
            // The tag lists are swapped by reference on the current virtual proxy objects, so
            // readers of the current settings see the change at once.
            _proxySettings.ProxyService.Settings.VirtualProxies.ForEach(
                oldVirtualProxy =>
                    {
                        VirtualProxyConfig updatedVirtualProxy =
                            newSettings.ProxyService.Settings.VirtualProxies.FirstOrDefault(
                                vp => vp.ID == oldVirtualProxy.ID);

                        if (updatedVirtualProxy != null)
                        {
                            oldVirtualProxy.Tags = updatedVirtualProxy.Tags;
                        }
                        else
                        {
                            _systemLog.Warn("Could not find virtual proxy with ID=" + oldVirtualProxy.ID);
                            failedToHandle = true;
                        }
                    });

            return failedToHandle;
        }

        /// <summary>
        /// Handles the property load balancing changed.
        /// </summary>
        /// <param name="newSettings">The new settings.</param>
        private bool HandlePropertyLoadBalancingChanged(IProxySettings newSettings)
        {
            // The return value means the same as in HandlePropertyTagsChanged: true when a current
            // virtual proxy ID cannot be found, which forces a full reset.
            bool failedToHandle = false;

            _proxySettings.ProxyService.Settings.VirtualProxies.ForEach(
                oldVirtualProxy =>
                    {
                    VirtualProxyConfig updatedVirtualProxy =
                        newSettings.ProxyService.Settings.VirtualProxies.FirstOrDefault(
                            vp => vp.ID == oldVirtualProxy.ID);

                        if (updatedVirtualProxy != null)
                        {
                            // This virtual proxy is left untouched unless its own load-balancing
                            // data differs; changes in other proxies do not affect it.
                            if (
                                oldVirtualProxy.Difference(updatedVirtualProxy)
                                    .Any(_isLoadBalancingProperty))
                            {
                                // Only removed nodes are handled. Except relies on
                                // ServerNodeConfiguration equality, so a node that was added or
                                // edited is not processed here beyond the list swap below.
                                List<ServerNodeConfiguration> removedNodes =
                                    oldVirtualProxy.LoadBalancingServerNodes.Except(
                                        updatedVirtualProxy.LoadBalancingServerNodes).ToList();

                                IVirtualProxy virtualProxy =
                                    _virtualProxyRepository.GetProxyFromPrefix(oldVirtualProxy.Prefix);

                            ILoadBalancingHandler loadBalancingHandler = virtualProxy.EngineLoadBalancingHandler;

                                // Connections to a removed node are deregistered and disposed
                                // before the node leaves the load balancer, so no open connection
                                // is left pointing at a node that can no longer be selected.
                                removedNodes.ToList().ForEach(node =>
                                {
                                    foreach (Core.Connection.IConnectionData connectionData in
                                        virtualProxy.ConnectionRegistry.Deregister(node.HostName))
                                    {
                                        connectionData.Dispose();
                                    }

                                    loadBalancingHandler.RemoveNode(node);
                                });

                                // The list is replaced only after the removed nodes have been
                                // cleaned up. Until then, the old list is still the reference used
                                // for the Except comparison.
                                oldVirtualProxy.LoadBalancingServerNodes =
                                    updatedVirtualProxy.LoadBalancingServerNodes;
                            }
                        }
                        else
                        {
                            _systemLog.Warn("Could not find virtual proxy with ID=" + oldVirtualProxy.ID);
                            failedToHandle = true;
                        }
                    });

            return failedToHandle;
        }

        /// <summary>
        /// Handles the property log verbosity changed.
        /// </summary>
        /// <param name="newSettings">The new settings.</param>
        private bool HandlePropertyLogVerbosityChanged(IProxySettings newSettings)
        {
            // The converted level map is applied to the log manager, and the raw setting is also
            // copied, so the next comparison does not see this change as still pending.
            _qsLogManager.SetLogLevel(newSettings.LogVerbosity);
            _proxySettings.ProxyService.Settings.LogVerbosity = newSettings.ProxyService.Settings.LogVerbosity;

            return false;
        }

        /// <summary>
        /// Resets the proxy.
        /// </summary>
        private void ResetProxySettings(IProxySettings newSettings)
        {
            // The order of steps matters. SSL bindings are removed before the settings are
            // swapped. The new scope is published before the old one is disposed, so
            // CurrentSettingsScope never returns a disposed scope. The repository is then rebuilt
            // inside the new scope.
            _qsLogManager.SetLogLevel(newSettings.LogVerbosity);

            _certSetup.UnbindSslAllPorts();
            _proxySettings = newSettings;
            ITreeLifetimeScope oldScope = _currentSettingsScope;

            _currentSettingsScope = _rootScope.BeginLifetimeScope("settings");

            // On the first reset the old scope is null, so SafeDispose must tolerate null.
            oldScope.SafeDispose();
            _virtualProxyRepository.UpdateRepository(newSettings.VirtualProxies, _currentSettingsScope);
        }

        /// <summary>
        /// Enum SettingsChangeType
        /// </summary>
        private enum SettingsChangeType
        {
            /// <summary>
            /// The tag
            /// </summary>
            Tag = 0,
            /// <summary>
            /// The log verbosity
            /// </summary>
            LogVerbosity = 1,
            /// <summary>
            /// The load balancing
            /// </summary>
            LoadBalancing = 2,
            /// <summary>
            /// The rest listen port
            /// </summary>
            RestListenPort = 3,
            /// <summary>
            /// The central node URI
            /// </summary>
            CentralNodeUri = 4
        }
    }
}
