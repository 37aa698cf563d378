/*
 * Extension predicates that decide whether an existing session may be reused for the current
 * connection. Each IsOkWith method first rejects a null session and any virtual proxy whose
 * authentication method differs from the one it covers. It then compares the session's base user
 * with the user from the authentication context; when the context has no user, any session is
 * accepted. The anonymous checks combine the session's user directory with the connection's
 * anonymous access mode.
 */
using ModuleBase;
using SessionLogic;
using Proxy.Domain.Model;
using Garvovex.Sense.Common.Communication.REST.Server;
using Proxy.SessionEstablishment.Authentication;
using Proxy.Core.Connection;

namespace Proxy.SessionEstablishment.Session
{
    internal static class SessionExtensions
    {
        internal static bool IsOkWithJwtAuthentication(this SessionData session, AuthenticationContext settings,
            IConnectionData connectionData)
        {
            if (session == null) return false;

            // Reads connectionData.VirtualProxy, so the virtual proxy must already be attached to
            // the connection before this is called.
            if (connectionData.VirtualProxy.Settings.AuthenticationMethod != AuthenticationMethodEnum.JWT)
            {
                return false;
            }

            return settings.User == null || settings.User.Equals(session.BaseUser);
        }

        internal static bool IsOkWithSamlAuthentication(this SessionData session, AuthenticationContext settings,
            IConnectionData connectionData)
        {
            if (session == null) return false;

            if (connectionData.VirtualProxy.Settings.AuthenticationMethod != AuthenticationMethodEnum.SAML)
            {
                return false;
            }

            return settings.User == null || settings.User.Equals(session.BaseUser);
        }

        internal static bool IsOkWithHeaderAuthentication(this SessionData session, AuthenticationContext settings,
            IConnectionData connectionData)
        {
            if (session == null) return false;

            if (connectionData.VirtualProxy.Settings.AuthenticationMethod != AuthenticationMethodEnum.HeaderDynamicUserDirectory &&
                connectionData.VirtualProxy.Settings.AuthenticationMethod != AuthenticationMethodEnum.HeaderStaticUserDirectory)
            {
                return false;
            }

            // Header authentication differs from the others: a null context user does not accept
            // the session by itself, and a mismatch can still pass when anonymous access is
            // allowed and the session user is anonymous.
            if (settings.User != null && settings.User.Equals(session.BaseUser)) 
                return true;

            return AuthenticationHandler.IsAnonymousAccessAllowed(connectionData) && session.UserDirectory.IsAnonymousUser(session.UserId);
        }

        internal static bool IsAnonymousOk(this SessionData session, IConnectionData connectionData)
        {
            if (session == null)
                return false;

            // Anonymous users only allowed if AnonymousAccessMode allows
            return !session.UserDirectory.IsAnonymousUser(session.UserId) ||
                   AuthenticationHandler.IsAnonymousAccessAllowed(connectionData);
        }

        internal static bool IsOkWithTicketAuthentication(this SessionData session, AuthenticationContext settings,
            IConnectionData connectionData)
        {
            if (session == null) return false;

            if (connectionData.VirtualProxy.Settings.AuthenticationMethod != AuthenticationMethodEnum.Ticket)
            {
                return false;
            }

            // Here the user comes from the incoming ticket; without a ticket, any session passes.
            return settings.IncomingTicket == null || settings.IncomingTicket.User.Equals(session.BaseUser);
        }

        internal static bool IsNonAnonymousOk(this SessionData session, IConnectionData connectionData)
        {
            // A session with no base user never passes. When anonymous access is not required, or
            // the session user is already anonymous, the session is kept; otherwise the request's
            // DisableAnonymousAccess flag decides.
            if (session.BaseUser == null)
            {
                return false;
            }

            // It's OK if session IS anonymous
            if (AuthenticationHandler.IsAnonymousAccessRequired(connectionData) == false ||
                session.BaseUser.UserDirectory.IsAnonymousUser(session.BaseUser.UserId))
            {
                return true;
            }

            // The result is not OK only if our existing session is logged in, but the new connection tries to connect without authentication
            return connectionData.Request.DisableAnonymousAccess;
        }
    }
}
