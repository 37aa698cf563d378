/*
 * Exposes one settings snapshot: the proxy service, the virtual proxy configurations, the browser
 * SSL certificate, the log verbosity map, the central node, the service Uris with their clients,
 * and an equivalence check against another snapshot.
 */
using Proxy.Communication.Rest;
using Proxy.Domain.Model;
using Garvovex.Sense.Communication.Security.Certificates;
using Garvovex.Sense.Logging;
using System;
using System.Collections.Generic;

namespace Proxy.Settings
{
    public interface IProxySettings
    {
        ProxyService ProxyService { get; }
        IList<VirtualProxyConfig> VirtualProxies { get; }
        DotNetCert SslBrowserCert { get; }
        IDictionary<Facility, QSLogLevel> LogVerbosity { get; }
        /// <summary>
        /// CentralNode is the only property here with a setter, so it can change after the snapshot
        /// is built.
        /// </summary>
        ServerNodeConfiguration CentralNode { get; set; }
        Uri CentralRepositoryUri { get; }
        Uri ChartSharingServiceUri { get; }
        Uri BrokerServiceUri { get; }
        ICentralQrsClient CentralQrsClient { get; }
        Uri CapabilityUri { get; }
        ICapabilityClient CapabilityClient { get; }
        bool EquivalentSettings(IProxySettings other);
    }
}
