/*
 * Exposes everything tied to one virtual proxy: its VirtualProxyConfig, additional response
 * headers and authentication redirect Uri, plus the services for engine and printing load
 * balancing, sessions, tickets, SAML and JWT authentication, header authentication patterns, MIME
 * types and the connection registry.
 */
using Proxy.DefaultModules.LoadBalancing;
using Proxy.DefaultModules.Session;
using Proxy.Domain.Model;
using Proxy.SessionEstablishment;
using Proxy.SessionEstablishment.Authentication;
using Proxy.SessionEstablishment.Authentication.JWT;
using Proxy.SessionEstablishment.Authentication.SAML;
using Garvovex.Sense.ExtendedFramework.Collections;
using System;
using System.Collections.Specialized;
using Proxy.Core.Connection;

namespace Proxy.Settings
{
    public interface IVirtualProxy
    {
        VirtualProxyConfig Settings { get; }
        ILoadBalancingClient EngineLoadBalancingClient { get; }
        ISessionClientHandler SessionClient { get; }
        Uri AuthenticationModuleRedirectUri { get; }
        /// <summary>
        /// A NameValueCollection, the same type that IHttpHeaderParser.Parse returns for header
        /// text.
        /// </summary>
        NameValueCollection AdditionalResponseHeaders { get; }
        /// <summary>
        /// Engine and printing load balancing share the ILoadBalancingHandler type, so either
        /// property can hold any implementation of that contract.
        /// </summary>
        ILoadBalancingHandler EngineLoadBalancingHandler { get; }
        ILoadBalancingHandler PrintingLoadBalancingHandler { get; }
        IRegexConcurrentDictionary HeaderAuthenticationDictionary { get; }
        ITicketValidator TicketValidator { get; }
        ISamlAuthenticationHandler SamlAuthenticationHandler { get; }
        IJwtAuthenticationHandler JwtAuthenticationHandler { get; }
        IMimeTypeHelper MimeTypeHelper { get; }
        IConnectionRegistry ConnectionRegistry { get; }
    }
}
