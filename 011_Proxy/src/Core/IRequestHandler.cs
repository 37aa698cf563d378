/*
 * Handles one incoming connection and reports failures through onError.
 */
using Proxy.Core.Connection;
using System;

namespace Proxy.Core
{
    public interface IRequestHandler
    {
        void HandleIncomingConnection(IConnectionData connectionData, Action<Exception> onError);
    }
}
