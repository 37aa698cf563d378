/*
 * Extends ISessionClient with notification of a posted session for a connection, and with lookup
 * of an IMetaSession by session id.
 */
using Proxy.Core.Connection;
using Proxy.SessionEstablishment.Session;

using SessionLogic;

namespace Proxy.DefaultModules.Session
{
    public interface ISessionClientHandler : ISessionClient
    {
        void NotifyOfPostSession(AddedSession addedSession, IConnectionData connectionData);
        IMetaSession GetMetaSession(string sessionId);
    }
}
