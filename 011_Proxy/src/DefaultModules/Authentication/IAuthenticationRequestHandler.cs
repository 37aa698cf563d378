/*
 * Handles an authentication request on an HttpListenerContext and accepts an error page template.
 */
using System.Net;

namespace Proxy.DefaultModules.Authentication
{
    public interface IAuthenticationRequestHandler
    {
        void HandleAuthenticationRequest(HttpListenerContext context);
        void SetErrorPageTemplate(string errorPageTemplate);
    }
}
