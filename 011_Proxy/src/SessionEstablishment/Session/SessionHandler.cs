using System;
using Proxy.Core;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;
using SessionLogic;

namespace Proxy.SessionEstablishment.Session
{
    /// <summary>
    /// Responsible for checking and creating sessions
    /// </summary>
    public class SessionHandler : ISessionHandler
    {
        /// <summary>
        /// Used to see if the SessionCookie can be validated
        /// </summary>
        public void CheckSession(AsyncHandler<SessionData> handler)
		{
		    // The session id comes from the request cookie; the lookup result goes to the handler.
		    var connectionData = handler.ConnectionData;
		    var sessionClient = connectionData.VirtualProxy.SessionClient;

			sessionClient.GetSession(connectionData.Request.CookieSessionId, handler);
		}

        /// <summary>
        /// Used to create a new session
        /// </summary>
        public void CreateSession(AsyncHandler<AddedSession> handler, ModuleBase.BaseUser user)
		{
            var connectionData = handler.ConnectionData;
            var sessionClient = connectionData.VirtualProxy.SessionClient;

            // Each new session gets a fresh GUID as its id before it is posted.
            var session = new SessionData(user, Guid.NewGuid().ToString());
            sessionClient.PostSession(session, handler);
		}
    }
}
