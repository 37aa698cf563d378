/*
 * Activates and deactivates an engine that exposes its running state and listener port.
 */
namespace Proxy.DefaultModules.Authentication
{
    public interface IAuthenticationEngine
    {
        bool Running { get; }
        int ListenerPort { get; }
        void Activate();
        void Deactivate();
    }
}
