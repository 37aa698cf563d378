/*
 * Adds a settable authentication form template to the request handler.
 */
namespace Proxy.DefaultModules.Authentication
{
    public interface IFormAuthenticationRequestHandler : IAuthenticationRequestHandler
    {
        void SetAuthenticationFormTemplate(string authenticationFormTemplate);
    }
}
