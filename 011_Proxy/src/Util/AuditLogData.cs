/*
 * Builds the extra audit columns attached to proxy log entries from whatever connection, ticket,
 * user and session objects are at hand. The session id passed to the base comes from the
 * connection's session if there is one, otherwise from the session argument. Columns are filled in
 * a fixed order, so later sources overwrite earlier ones. For user directory and id, the session
 * argument wins, then the user, then the ticket, then the connection's session. A ticket id read
 * from the request's query string is replaced by the ticket's own id when a ticket is given.
 */
using ModuleBase;
using Proxy.Core.Connection;
using Proxy.SessionEstablishment.Authentication;
using Garvovex.Sense.Common.Logging;
using SessionLogic;

namespace Proxy.Util
{
    public class AuditLogData : LogData
    {
        /// <summary>
        /// Every argument is optional; with none given only the fixed column layout exists, which
        /// is how the facility mapping creates its prototype instance.
        /// </summary>
        public AuditLogData(IConnectionData connectionData = null, Ticket ticket = null, BaseUser user = null, SessionData session = null)
            : base(GetProxySessionId(connectionData, session), _columns)
        {
            if (connectionData != null)
            {
                this[CONNECTION_ID] = connectionData.ConnectionId;

                if (connectionData.Request != null)
                {
                    var ticketId = connectionData.Request.QueryString["garvovexTicket"];
                    if (ticketId != null)
                    {
                        this[TICKET_ID] = ticketId;
                    }
                }

                if (connectionData.Session != null)
                {
                    this[ACTIVE_USER_DIRECTORY] = connectionData.Session.UserDirectory;
                    this[ACTIVE_USER_ID] = connectionData.Session.UserId;
                }

                // A missing client host is logged as an empty string rather than left unset.
                this[IP_ADDRESS] = connectionData.ClientHost ?? string.Empty;

                if (connectionData.Target != null)
                {
                    this[APP_ID] = connectionData.Target.App;
                }

                if (connectionData.TargetStreamUri != null)
                {
                    this[TARGET_HOST] = connectionData.TargetStreamUri.Authority;
                }

                if (connectionData.VirtualProxy != null && connectionData.VirtualProxy.Settings != null)
                {
                    // The prefix is wrapped in braces, so a prefix of sales is logged as {sales}.
                    this[VIRTUAL_PROXY] = "{" + connectionData.VirtualProxy.Settings.Prefix + "}";
                }
            }

            if (ticket != null)
            {
                this[ACTIVE_USER_DIRECTORY] = ticket.User.UserDirectory;
                this[ACTIVE_USER_ID] = ticket.User.UserId;
                this[TICKET_ID] = ticket.Id;
            }

            if (user != null)
            {
                this[ACTIVE_USER_DIRECTORY] = user.UserDirectory;
                this[ACTIVE_USER_ID] = user.UserId;
            }

            if (session != null)
            {
                this[ACTIVE_USER_DIRECTORY] = session.UserDirectory;
                this[ACTIVE_USER_ID] = session.UserId;
            }
        }

        private static string GetProxySessionId(IConnectionData connectionData, SessionData session)
        {
            if (connectionData != null && connectionData.Session != null)
            {
                return connectionData.Session.SessionId;
            }

            if (session != null)
            {
                return session.SessionId;
            }

            return null;
        }

        /// <summary>
        /// Column set handed to the base constructor; every key written in the constructor above is
        /// one of these eight.
        /// </summary>
        private static readonly string[] _columns = { CONNECTION_ID, ACTIVE_USER_DIRECTORY, ACTIVE_USER_ID, TICKET_ID, IP_ADDRESS, APP_ID, TARGET_HOST, VIRTUAL_PROXY };
        private const string CONNECTION_ID = "ConnectionId";
        private const string ACTIVE_USER_DIRECTORY = "ActiveUserDirectory";
        private const string ACTIVE_USER_ID = "ActiveUserId";
        private const string TICKET_ID = "TicketId";
        private const string IP_ADDRESS = "IpAddress";
        private const string APP_ID = "AppId";
        private const string TARGET_HOST = "TargetHost";
        private const string VIRTUAL_PROXY = "VirtualProxy";
    }
}
