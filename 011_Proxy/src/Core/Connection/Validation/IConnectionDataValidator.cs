/*
 * Checks a connection's origin, host and forwarding; CheckOrigin returns nothing, while the other
 * two return a bool. It also extracts the raw origin, the target URI and the relay state URI
 * through Try-pattern methods.
 */
using System;

namespace Proxy.Core.Connection.Validation
{
    public interface IConnectionDataValidator
    {
        void CheckOrigin(IConnectionData connectionData);
        bool CheckHost(IConnectionData connectionData);
        bool CheckForwarding(IConnectionData connectionData);
        
        bool TryGetRawOrigin(IConnectionData connectionData, out string rawOrigin);
        bool TryGetTargetUri(IConnectionData connectionData, out string targetUri);
        bool TryGetRelayStateUri(IConnectionData connectionData, out Uri relayStateUri);
    }
}
