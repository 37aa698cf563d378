/*
 * ASP.NET Core authentication handler that builds a principal from the configured header's value.
 * The principal carries that value as its only claim and the scheme name as its authentication
 * type.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garvovex.ServiceUtils.Authentication
{
    /// <summary>
    /// A request whose identity header is set is authenticated as that identity (Name claim); a
    /// request without it is not authenticated.
    /// </summary>
    public class IdentityHeaderAuthenticationHandler : AuthenticationHandler<IdentityHeaderOptions>
    {
        public IdentityHeaderAuthenticationHandler(IOptionsMonitor<IdentityHeaderOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // A missing header, or one that is empty or only whitespace, gives NoResult rather
            // than a failure, so the request simply stays unauthenticated under this scheme.
            if (!Request.Headers.TryGetValue(Options.HeaderName, out var values) || string.IsNullOrWhiteSpace(values.ToString()))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            // With several values for the header, StringValues.ToString joins them with commas;
            // for example, "a" and "b" become the name "a,b". The value is not trimmed.
            var identityName = values.ToString();
            if (Options.EnableDebugMode)
            {
                Logger.LogDebug("Identity from header {header}: {identity}", Options.HeaderName, identityName);
            }

            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, identityName) }, Scheme.Name);
            var ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(ticket));
        }
    }
}
