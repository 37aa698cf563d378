/*
 * Registers the identity-header scheme as the default authentication scheme and copies the header
 * name and debug flag into its options.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Garvovex.ServiceUtils.Authentication
{
    public static class IdentityHeaderServiceCollectionExtensions
    {
        public static IServiceCollection AddIdentityHeaderAuthentication(this IServiceCollection services, string headerName, bool enableDebugMode)
        {
            services
                .AddAuthentication(IdentityHeaderOptions.AuthenticationScheme)
                .AddScheme<IdentityHeaderOptions, IdentityHeaderAuthenticationHandler>(IdentityHeaderOptions.AuthenticationScheme, options =>
                {
                    options.HeaderName = headerName;
                    options.EnableDebugMode = enableDebugMode;
                });

            // Returns the same collection so that further registrations can be chained.
            return services;
        }
    }
}
