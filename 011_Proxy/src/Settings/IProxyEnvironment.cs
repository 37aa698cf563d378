/*
 * Exposes read-only host details: the internal SSL and client X509 certificates, the host name,
 * REST root and connection name strings, a DNS handler, and the local repository Uri with its QRS
 * REST client.
 */
using Proxy.Communication.Rest;
using Garvovex.Sense.Communication.Security.Certificates;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Proxy.Settings
{
    public interface IProxyEnvironment
    {
        X509Certificate2 InternalSslCertificate { get; }
        X509Certificate2 ClientCertificate { get; }
        string HostName { get; }
        string ProxyRestRoot { get; }
        string ProxyConnectionName { get; }
        IDnsHandler DnsHandler { get; }
        Uri LocalRepositoryUri { get; }
        IQrsRestClient LocalQrsRestClient { get; }
    }
}
