/*
 * Wires security into an ASP.NET Core service at startup. ConfigureServices is the only hook that
 * does any work: it registers JWT bearer authentication, then the Kestrel endpoint with optional
 * TLS, then identity-header authorization. Each of these steps is skipped when its section is null
 * or disabled. The three sections come from the constructor; the parameterless constructor leaves
 * all of them null, so it registers nothing. ConfigureEnvironment and Configure are empty virtual
 * hooks that subclasses can override.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Garvovex.ServiceUtils.Authentication;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Configuration
{
    public class SecurityConfigurationService : IStartupConfigurationService
    {
        public SecurityConfigurationService()
            : this(null, null, null)
        {
        }

        public SecurityConfigurationService(JwtAuthenticationConfiguration jwtAuthenticationConfig, IServerConfiguration serverConfig, AuthorizationConfiguration authorizationConfig)
        {
            JwtAuthenticationConfig = jwtAuthenticationConfig;
            ServerConfig = serverConfig;
            AuthorizationConfig = authorizationConfig;
        }

        protected JwtAuthenticationConfiguration JwtAuthenticationConfig { get; set; }
        protected IServerConfiguration ServerConfig { get; set; }

        protected AuthorizationConfiguration AuthorizationConfig { get; set; }

        public virtual void ConfigureEnvironment(IHostingEnvironment env, IConfiguration configuration)
        {
        }

        public virtual void ConfigureServices(IServiceCollection services, IMvcCoreBuilder mvcBuilder)
        {
            ConfigureJwtAuthentication(services, JwtAuthenticationConfig, mvcBuilder);
            ConfigureServerSecurity(services, ServerConfig);
            ConfigureAuthorization(services, mvcBuilder, AuthorizationConfig);
        }

        public virtual void Configure(IApplicationBuilder app)
        {
        }

        protected static void ConfigureAuthorization(IServiceCollection services, IMvcCoreBuilder mvcBuilder, AuthorizationConfiguration authConfig)
        {
            // Both Enable and a non-blank IdentityHeader are needed; if Enable is set but the
            // header is blank, nothing is registered.
            if ((authConfig?.Enable ?? false) && !String.IsNullOrWhiteSpace(authConfig.IdentityHeader))
            {
                var policy = new AuthorizationPolicyBuilder();

                // Registers the header scheme with debug mode off. The policy then requires a Name
                // claim from that scheme, and the filter applies it to every MVC action.
                services.AddIdentityHeaderAuthentication(authConfig.IdentityHeader, enableDebugMode: false);

                policy.RequireClaim(ClaimTypes.Name);
                policy.AuthenticationSchemes.Add(IdentityHeaderOptions.AuthenticationScheme);

                mvcBuilder.AddMvcOptions(options => options.Filters.Add(new AuthorizeFilter(policy.Build())));
            }
        }

        private static void ConfigureServerSecurity(IServiceCollection services, IServerConfiguration config)
        {
            // A null section leaves Kestrel's endpoints as they are.
            if (config == null)
            {
                return;
            }

            // Validation runs at registration, so a bad port or a missing server certificate
            // throws during ConfigureServices.
            config.Validate();
            var securityConfig = config.Tls;

            services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(
                serverOptions =>
                {
                    // Listens on every IPv4 interface at the configured port; if TLS is absent or
                    // disabled, the endpoint stays plain HTTP.
                    serverOptions.Listen(IPAddress.Any, config.Port, options =>
                    {
                        if (securityConfig == null || !securityConfig.Enable)
                        {
                            return;
                        }

                        // Certificates load inside the Listen callback, that is when Kestrel
                        // applies its options, and GetCertificate receives an empty string.
                        var certProvider = securityConfig.ServerCertificate.CreateProvider();
                        var serverCertificate = certProvider.GetCertificate(string.Empty);

                        var httpsOptions = new HttpsConnectionAdapterOptions
                        {
                            // hosting certificate
                            ServerCertificate = serverCertificate
                        };

                        // A root certificate enables mutual TLS: clients without a certificate are
                        // rejected, and any certificate presented is checked by the pinned
                        // validator against the root provider.
                        if (securityConfig.RootCertificate != null)
                        {
                            var certValidator = new PinnedCertificateValidator(securityConfig.RootCertificate.CreateProvider());

                            // client certificate
                            httpsOptions.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                            httpsOptions.ClientCertificateValidation = certValidator.Validate;
                        }

                        options.UseHttps(httpsOptions);
                    });
                }
            );
        }

        private void ConfigureJwtAuthentication(IServiceCollection services, JwtAuthenticationConfiguration jwtConfig, IMvcCoreBuilder mvcBuilder)
        {
            // A null or disabled section skips everything, including the global filter.
            if (jwtConfig == null || !jwtConfig.Enable)
            {
                return;
            }

            // Every MVC action gets a global filter that requires a user authenticated through the
            // bearer scheme.
            var policy = new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme)
                .RequireAuthenticatedUser().Build();

            mvcBuilder.AddMvcOptions(config => config.Filters.Add(new AuthorizeFilter(policy)));

            // Only the validation flags and the issuer and audience lists from jwtConfig are
            // copied here.
            var tokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = jwtConfig.ValidateIssuerSigningKey,

                ValidateIssuer = jwtConfig.ValidateIssuer,
                ValidIssuers = jwtConfig.ValidIssuers,

                ValidateAudience = jwtConfig.ValidateAudience,
                ValidAudiences = jwtConfig.ValidAudiences,

                ValidateLifetime = jwtConfig.ValidateLifetime
            };

            // A plain [Authorize] with no named policy also requires a bearer-authenticated user.
            services.AddAuthorization(options =>
            {
                options.DefaultPolicy = new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme)
                    .RequireAuthenticatedUser().Build();
            });

            // Making bearer the default authenticate and challenge scheme means unauthenticated
            // requests get the bearer challenge.
            services
                .AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                    options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
                })
                .AddJwtBearer(options =>
                {
                    options.TokenValidationParameters = tokenValidationParameters;
                    // Replaces the built-in validators with the ISecurityTokenValidator from a
                    // provider built out of the collection when these options run, so that
                    // validator must already be registered or GetRequiredService throws.
                    options.SecurityTokenValidators.Clear();
                    options.SecurityTokenValidators.Add(services.BuildServiceProvider().GetRequiredService<ISecurityTokenValidator>());
                });
        }
    }
}
