/*
 * Starts and stops a REST server and reports whether it is running.
 */
namespace Proxy.Communication.Rest
{
    public interface IProxyRestServer
    {
        void Start();
        void Stop();
        bool Running { get; }
    }
}
