/*
 * Declares checking an existing session and creating one for a BaseUser, with both results
 * returned through typed AsyncHandler callbacks.
 */
using Proxy.Core;
using ModuleBase;
using SessionLogic;

namespace Proxy.SessionEstablishment.Session
{
    public interface ISessionHandler
    {
        void CheckSession(AsyncHandler<SessionData> handler);
        void CreateSession(AsyncHandler<AddedSession> handler, BaseUser user);
    }
}
