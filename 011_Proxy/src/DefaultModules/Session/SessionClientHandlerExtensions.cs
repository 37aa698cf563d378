/*
 * Extension helpers that set a final client notification on a session's meta session before
 * deleting that session or all of a user's sessions. This way the notification is set while the
 * meta session still exists.
 */
using Proxy.Core;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.ExtendedFramework.Extensions;
using ModuleBase;
using SessionLogic;

namespace Proxy.DefaultModules.Session
{
    public static class SessionClientHandlerExtensions
    {
        public static void DeleteUserWithNotification(this ISessionClientHandler handler, BaseUser user, ClientNotification notification,
            AsyncHandler<SessionData[]> onComplete)
        {
            // Handler for the user lookup: it marks each returned session, then starts the user
            // delete with the caller's handler. Lookup errors go straight to the caller's OnError.
            var onCompleteUser = new AsyncHandler<SessionData[]>(onComplete.ConnectionData,
                userSessions =>
                {
                    userSessions.ForEach(session => SetFinalNotification(handler, session.SessionId, notification));

                    handler.DeleteUser(user, onComplete);
                }, onComplete.OnError);

            handler.GetUser(user, onCompleteUser);
        }

        public static void DeleteSessionWithNotification(this ISessionClientHandler handler, string sessionId,
            ClientNotification notification, AsyncHandler<DeletedSession> beforeComplete)
        {
            SetFinalNotification(handler, sessionId, notification);
            handler.DeleteSession(sessionId, beforeComplete);
        }

        public static void SetFinalNotification(this ISessionClientHandler handler, string sessionId, ClientNotification notification)
        {
            // An unknown session id makes GetMetaSession return null, so nothing is set.
            handler.GetMetaSession(sessionId)?.SetFinalNotification(notification);
        }
    }
}
