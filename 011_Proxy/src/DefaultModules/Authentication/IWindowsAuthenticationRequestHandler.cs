namespace Proxy.DefaultModules.Authentication
{
    /// <summary>
    /// Handles the login module's Windows authentication requests.
    /// </summary>
    public interface IWindowsAuthenticationRequestHandler : IAuthenticationRequestHandler
    {
    }
}
