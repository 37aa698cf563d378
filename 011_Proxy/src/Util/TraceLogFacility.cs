/*
 * Two trace categories; ConnectionHandshake is the default zero value.
 */
namespace Proxy.Util
{
    public enum TraceLogFacility
    {
        ConnectionHandshake,
        WebSocketPing
    }
}
