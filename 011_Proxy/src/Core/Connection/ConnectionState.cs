/*
 * A connection is Open, Closed or Streaming.
 */
namespace Proxy.Core.Connection
{
    public enum ConnectionState
    {
        Open,
        Closed,
        Streaming
    }
}
