/*
 * Session operations: add a session, read or delete one by id, list or delete a user's sessions by
 * BaseUser, and list all sessions. Each call takes its AsyncHandler as the last argument.
 */
using ModuleBase;
using Proxy.Core;

using SessionLogic;

namespace Proxy.DefaultModules.Session
{
    public interface ISessionClient
    {
        void PostSession(SessionData sessionData, AsyncHandler<AddedSession> handler);
        void GetSession(string sessionId, AsyncHandler<SessionData> handler);
        void DeleteSession(string sessionId, AsyncHandler<DeletedSession> handler);
        void DeleteUser(BaseUser user, AsyncHandler<SessionData[]> handler);
        void GetUser(BaseUser user, AsyncHandler<SessionData[]> handler);
        void GetSessions(AsyncHandler<SessionData[]> handler);
    }
}
