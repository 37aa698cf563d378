/*
 * Declares callback-based repository and node choice for a connection, each handing an
 * IConnectionData to onComplete, along with removal of a node choice or a node and clearing of
 * cached choices for one user or all of them.
 */
using Proxy.Core.Connection;
using System;
using Proxy.Domain.Model;
using ModuleBase;

namespace Proxy.SessionEstablishment
{
    public interface ILoadBalancingHandler
    {
        void RepositoryChoice(IConnectionData connectionData, Action<IConnectionData> onComplete, Action<Exception> onError);
        void NodeChoice(IConnectionData connectionData, Action<IConnectionData> onComplete, Action<Exception> onError);
        /// <summary>
        /// forceRemove defaults to false when omitted.
        /// </summary>
        void RemoveNodeChoice(IConnectionData connectionData, bool forceRemove = false);
        void RemoveNode(ServerNodeConfiguration node);
        void ClearLoadBalancingCache(BaseUser user);
        void PurgeLoadBalancingCache();
    }
}
