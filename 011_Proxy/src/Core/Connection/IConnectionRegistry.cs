/*
 * Tracks connections by id. Deregistering by host name can remove several connections and returns
 * them, while deregistering a single connection returns one entry. allowHostDeregister defaults to
 * true.
 */
namespace Proxy.Core.Connection
{
    public interface IConnectionRegistry
    {
        void Register(IConnectionData connectionData, bool allowHostDeregister = true);
        System.Collections.Generic.IEnumerable<IConnectionData> Deregister(string hostName);
        IConnectionData Deregister(IConnectionData connectionData);
        IConnectionData Get(string connectionId);
    }
}
