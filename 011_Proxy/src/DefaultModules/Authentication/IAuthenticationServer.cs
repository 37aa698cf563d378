/*
 * Starts and stops the authentication server.
 */
namespace Proxy.DefaultModules.Authentication
{
    public interface IAuthenticationServer
    {
        void Start();
        void Stop();
    }
}
