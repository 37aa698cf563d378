/*
 * Answers a CORS preflight request on a connection and ends through onComplete or onError.
 */
using System;
using Proxy.Core.Connection;

namespace Proxy.Communication
{
    public interface ICorsHandler
    {
        void HandlePreflightRequest(IConnectionData connectionData, Action onComplete, Action<Exception> onError);
    }
}
