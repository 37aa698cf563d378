using Garvovex.Sense.Communication.Communication.Tcp;

namespace Proxy.Communication.Tcp
{
    /// <summary>
    /// A TCP client counted in the proxy's active streams.
    /// </summary>
    public interface IProxyTcpClientWrapper : ITcpClientWrapper
    {
    }
}
