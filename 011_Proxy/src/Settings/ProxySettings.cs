namespace Proxy.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Domain.Model;

    using Proxy.Communication.Rest;

    using Garvovex.Sense.Communication.Security;
    using Garvovex.Sense.Communication.Security.Certificates;

    using Garvovex.Sense.Logging;

    /// <summary>
    /// Proxy settings
    /// </summary>
    public sealed class ProxySettings : IProxySettings
    {
        /// <summary>
        /// Function to provide central QRS client instances
        /// </summary>
        private readonly Func<Uri, ICentralQrsClient> _newCentralQrsClientProvider;

        /// <summary>
        /// Function to provide capability client instances
        /// </summary>
        private readonly Func<Uri, ICapabilityClient> _newCapabilityClientProvider;

        /// <summary>
        /// Central node latest known state
        /// </summary>
        private ServerNodeConfiguration _centralNode;

        /// <summary>
        /// Central repository latest known state
        /// </summary>
        private Uri _centralRepositoryUri;

        /// <summary>
        /// Chart sharing service latest known state
        /// </summary>
        private Uri _chartSharingServiceUri;

        /// <summary>
        /// Broker service latest known state
        /// </summary>
        private Uri _brokerServiceUri;

        /// <summary>
        /// Cached QRS client instance
        /// </summary>
        private ICentralQrsClient _centralQrsClient;

        /// <summary>
        /// Capability URI
        /// </summary>
        private Uri _capabilityUri;

        /// <summary>
        /// Cached central capability client
        /// </summary>
        private ICapabilityClient _capabilityClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxySettings"/> class.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="centralNode">The central node.</param>
        /// <param name="certSetup">The cert setup.</param>
        /// <param name="logVerbositySettingConverter">The object that does conversion of log verbosity setting from configuration to internal model.</param>
        /// <param name="newCentralQrsClientProvider">Factory for central QRS clients</param>
        /// <param name="newCapabilityClientProvider">Factory for capability clients</param>
        /// <exception cref="ArgumentNullException">
        /// service
        /// or
        /// certSetup
        /// or
        /// centralNode
        /// or
        /// logVerbositySettingConverter
        /// or
        /// newCentralQrsClientProvider
        /// or
        /// newCapabilityClientProvider
        /// </exception>
        /// <exception cref="ArgumentNullException">newCentralQrsClientProvider</exception>
        public ProxySettings(
            ProxyService service,
            ServerNodeConfiguration centralNode,
            ICertSetup certSetup,
            ILogVerbositySettingConverter logVerbositySettingConverter,
            Func<Uri, ICentralQrsClient> newCentralQrsClientProvider,
            Func<Uri, ICapabilityClient> newCapabilityClientProvider)
        {
            // centralNode is not checked here; VerifyCentralNode below rejects it when it is null
            // or when the node is not central.
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }
            if (certSetup == null)
            {
                throw new ArgumentNullException(nameof(certSetup));
            }
            if (logVerbositySettingConverter == null)
            {
                throw new ArgumentNullException(nameof(logVerbositySettingConverter));
            }
            if (newCentralQrsClientProvider == null)
            {
                throw new ArgumentNullException(nameof(newCentralQrsClientProvider));
            }
            if (newCapabilityClientProvider == null)
            {
                throw new ArgumentNullException(nameof(newCapabilityClientProvider));
            }

            VerifyCentralNode(centralNode, nameof(centralNode));

            _centralNode = centralNode;
            _newCentralQrsClientProvider = newCentralQrsClientProvider;
            _newCapabilityClientProvider = newCapabilityClientProvider;
            ProxyService = service;
            // VirtualProxies is a snapshot list made here, separate from
            // ProxyService.Settings.VirtualProxies; changes made later to either list are not
            // reflected in the other.
            VirtualProxies = GetVirtualProxies();
            SslBrowserCert = certSetup.GetSslBrowserCert(ProxyService.Settings.SslBrowserCertificateThumbprint);

            LogVerbosity = logVerbositySettingConverter.Convert(ProxyService.Settings.LogVerbosity);
        }

        /// <summary>
        /// Gets the virtual proxies.
        /// </summary>
        /// <value>The virtual proxies.</value>
        public IList<VirtualProxyConfig> VirtualProxies { get; }

        /// <summary>
        /// Gets the proxy service.
        /// </summary>
        /// <value>The proxy service.</value>
        public ProxyService ProxyService { get; }

        /// <summary>
        /// Gets the SSL browser cert.
        /// </summary>
        /// <value>The SSL browser cert.</value>
        public DotNetCert SslBrowserCert { get; }

        /// <summary>
        /// Gets the log verbosity.
        /// </summary>
        /// <value>The log verbosity.</value>
        public IDictionary<Facility, QSLogLevel> LogVerbosity { get; }

        /// <summary>
        /// Gets or sets the central node.
        /// </summary>
        /// <value>The central node.</value>
        /// <exception cref="ArgumentNullException">value</exception>
        /// <exception cref="ArgumentException">value</exception>
        public ServerNodeConfiguration CentralNode
        {
            get
            {
                return _centralNode;
            }

            set
            {
                // The cached URIs and clients depend only on the central host name, so they are
                // cleared only when that name changes and rebuilt lazily on the next access. The
                // broker URI uses the local node's host, so it is kept.
                VerifyCentralNode(value, nameof(value));

                if (_centralNode.HostName != value.HostName)
                {
                    _centralRepositoryUri = null;
                    _centralQrsClient = null;
                    _capabilityUri = null;
                    _capabilityClient = null;
                    _chartSharingServiceUri = null;
                }

                _centralNode = value;
            }
        }

        /// <summary>
        /// Gets the central repository URI.
        /// </summary>
        /// <value>The central repository URI.</value>
        public Uri CentralRepositoryUri => _centralRepositoryUri ??
            (_centralRepositoryUri = new UriBuilder(Uri.UriSchemeHttps, CentralNode.HostName, 4242).Uri);

        /// <summary>
        /// Gets the chart sharing service URI.
        /// </summary>
        /// <value>The chart sharing service URI.</value>
        public Uri ChartSharingServiceUri => _chartSharingServiceUri ??
            (_chartSharingServiceUri = new UriBuilder(Uri.UriSchemeHttps, CentralNode.HostName, 4555).Uri);

        /// <summary>
        /// Gets the broker service URI.
        /// </summary>
        /// <value>The broker service URI.</value>
        public Uri BrokerServiceUri => _brokerServiceUri ??
            (_brokerServiceUri = new UriBuilder(Uri.UriSchemeHttps, this.ProxyService.ServerNodeConfiguration.HostName, 4900).Uri);

        /// <summary>
        /// Gets the capability URI.
        /// </summary>
        /// <value>The Capability URI.</value>
        public Uri CapabilityUri => _capabilityUri ??
            (_capabilityUri = new UriBuilder(Uri.UriSchemeHttps, CentralNode.HostName, 4900).Uri);

        /// <summary>
        /// Gets the central QRS client.
        /// </summary>
        /// <value>The central QRS client.</value>
        /// <remarks>
        /// This members behaves appropriately relative to <see cref="CentralRepositoryUri"/> -- if that
        /// changes and this gets accessed, then a new instance will be created and returned, having
        /// the updated value.
        /// </remarks>
        public ICentralQrsClient CentralQrsClient => _centralQrsClient ??
            (_centralQrsClient = _newCentralQrsClientProvider(CentralRepositoryUri));

        /// <summary>
        /// Gets the central capability client.
        /// </summary>
        /// <value>The client.</value>
        /// <remarks>
        /// This members behaves appropriately relative to <see cref="CapabilityUri"/> -- if that
        /// changes and this gets accessed, then a new instance will be created and returned, having
        /// the updated value.
        /// </remarks>
        public ICapabilityClient CapabilityClient => _capabilityClient ??
            (_capabilityClient = _newCapabilityClientProvider(CapabilityUri));

        /// <summary>
        /// Equivalents the settings.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns><c>true</c> if [equivalent settings] [the specified other]; otherwise, <c>false</c>.</returns>
        public bool EquivalentSettings(IProxySettings other)
        {
            if (other?.ProxyService == null)
            {
                return false;
            }

            // The central repository URI takes part in the comparison, so a move of the central
            // node counts as new settings even when every setting value is equal.
            return ProxyService.Settings.Equivalent(other.ProxyService.Settings)
                && CentralRepositoryUri == other.CentralRepositoryUri;
        }

        /// <summary>
        /// Verifies a central node object.
        /// </summary>
        /// <param name="centralNode">The central node object to verify</param>
        /// <param name="paramName">The name of the object</param>
        /// <exception cref="ArgumentNullException">If <paramref name="centralNode"/> is <c>null</c></exception>
        /// <exception cref="ArgumentException">If <paramref name="centralNode"/> is not central</exception>
        private static void VerifyCentralNode(ServerNodeConfiguration centralNode, string paramName)
        {
            if (centralNode == null)
            {
                throw new ArgumentNullException(paramName);
            }

            if (!centralNode.IsCentral)
            {
                throw new ArgumentException("Attempt to set CentralNode that isn't central", paramName);
            }
        }

        /// <summary>
        /// Gets the virtual proxies.
        /// </summary>
        /// <returns>List&lt;VirtualProxy&gt;.</returns>
        private IList<VirtualProxyConfig> GetVirtualProxies()
        {
            return ProxyService.Settings.VirtualProxies.ToList();
        }
    }
}
