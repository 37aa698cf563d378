/*
 * Gives the proxy facts about its host: certificates read from the certificate setup, a DNS host
 * name resolved on first use, fixed REST root and connection names, and the local repository URI.
 * The constructor builds the repository REST client right away from LocalRepositoryUri, so that
 * URI is computed and cached during construction.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Autofac;
using Proxy.Communication.Rest;
using Proxy.Core;
using Proxy.Domain.Model;
using Proxy.Util;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.Communication.Security.Certificates;
using Garvovex.Sense.Logging;

namespace Proxy.Settings
{
    [IoCSingleton]
    public class ProxyEnvironment : IProxyEnvironment
    {
        #region Private variables

        private readonly ICertSetup _certSetup;
        /// <summary>
        /// Null until HostName is first read.
        /// </summary>
        private String _localHostName;
        /// <summary>
        /// Filled on the first read of LocalRepositoryUri.
        /// </summary>
        private Uri _localQrsUri;

        #endregion

        #region Constructor/Initiator

        public ProxyEnvironment(
            IQSLogManager logManager,
            ICertSetup certSetup,
            INetworkWrapper network,
            IDnsHandler dnsHandler,
            Func<Uri, IQrsRestClient> newQrsClient )
        {
            if ( logManager == null )
                throw new ArgumentNullException( "logManager" );
            if ( certSetup == null )
                throw new ArgumentNullException( "certSetup" );
            if ( network == null )
                throw new ArgumentNullException( "network" );
            if ( dnsHandler == null )
                throw new ArgumentNullException( "dnsHandler" );
            if ( newQrsClient == null )
                throw new ArgumentNullException( "newQrsClient" );

            _certSetup = certSetup;
            DnsHandler = dnsHandler;
            // Reading LocalRepositoryUri here fills _localQrsUri before the client factory runs.
            LocalQrsRestClient = newQrsClient( LocalRepositoryUri );
        }

        #endregion

        #region IProxyEnvironment interface implementation

        public X509Certificate2 InternalSslCertificate
        {
            get
            {
                // Nothing is cached; the container chain is walked on every read.
                return _certSetup.ServiceContainer.Certificate.MicrosoftCertificate;
            }
        }

        public X509Certificate2 ClientCertificate
        {
            get { return _certSetup.ClientContainer.Certificate.MicrosoftCertificate; }
        }

        public string HostName
        {
            get
            {
                // The DNS lookup runs once on first read; if it returns null, the next read
                // repeats it.
                if ( _localHostName == null )
                {
                    _localHostName = DnsHandler.FindDnsMachineForLocalhost();
                }
                return _localHostName;
            }
        }

        public string ProxyRestRoot
        {
            get
            {
                return "qps";
            }
        }

        public string ProxyConnectionName
        {
            get
            {
                return "QPS";
            }
        }

        public Uri LocalRepositoryUri
        {
            get
            {
                // The ?? assignment builds the HTTPS localhost URI on port 4242 once and returns
                // the same instance afterwards.
                return _localQrsUri ?? ( _localQrsUri = new UriBuilder( Uri.UriSchemeHttps, "localhost", 4242 ).Uri );
            }
        }

        public IQrsRestClient LocalQrsRestClient { get; private set; }

        public IDnsHandler DnsHandler { get; private set; }

        #endregion
    }
}
