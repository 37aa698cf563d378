/*
 * Declares a parameterless call that returns an array of IPAddress values.
 */
using System.Net;

namespace Proxy.Util
{
    public interface INetworkWrapper
    {
        IPAddress[] GetAllEndPoints();
    }
}
