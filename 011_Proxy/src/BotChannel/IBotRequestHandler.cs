/*
 * Forwards a bot connection's request and returns the response on that connection.
 */
using Proxy.Core.Connection;

namespace Proxy.BotChannel
{
    public interface IBotRequestHandler
    {
        void ForwardRequestReturnResponse(IConnectionData connectionData);
    }
}
