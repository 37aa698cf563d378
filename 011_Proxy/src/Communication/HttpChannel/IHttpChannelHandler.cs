/*
 * Forwards a connection's request, with one variant also returning the response. Both variants
 * report through onComplete or onError.
 */
using System;
using Proxy.Core.Connection;

namespace Proxy.Communication.HttpChannel
{
    public interface IHttpChannelHandler
    {
        void ForwardRequestReturnResponse(IConnectionData connectionData, Action onComplete, Action<Exception> onError);
        void ForwardRequest(IConnectionData connectionData, Action onComplete, Action<Exception> onError);
    }
}
