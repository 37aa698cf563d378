/*
 * Declares the SAML steps for one connection: read a relay-state Uri, build identity-provider
 * redirect Uris for login and for logout, read the authenticated user and a LogoutResponse from
 * connection data, and check a logout response's request id.
 */
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;
using ModuleBase;
using Proxy.Core.Connection;
using System;

namespace Proxy.SessionEstablishment.Authentication.SAML
{
    public interface ISamlAuthenticationHandler
    {
        Uri GetRelayStateUri(IConnectionData connectionData);
        Uri GetRedirectToIdpUri(string relayState);
        Uri GetRedirectToIdpUriLogout(string relayState, NameID nameId, SessionIndex sessionIndex);
        BaseUser GetAuthenticatedUser(IConnectionData connectionData);
        bool ConsumeLogoutRequestId(LogoutResponse logoutResponse);
        LogoutResponse GetLogoutResponse(IConnectionData connectionData);
    }
}
