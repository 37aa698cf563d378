/*
 * Holds the startup security settings. The base is built with nulls, and ConfigureEnvironment
 * later fills the JWT, server and authorization settings from the JwtAuthentication, Server and
 * Authorization sections.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Garvovex.ServiceUtils.Configuration;

namespace AppDistributionService
{
	public class StartupConfigurationService : SecurityConfigurationService
	{
		/// <summary>
		/// These settings stay unset until ConfigureEnvironment runs.
		/// </summary>
		public StartupConfigurationService()
			: base(null, null, null)
		{
		}

		public override void ConfigureEnvironment(IHostingEnvironment env, IConfiguration configuration)
		{
			JwtAuthenticationConfig = configuration.GetSection("JwtAuthentication").Create<JwtAuthenticationConfiguration>();
			ServerConfig = configuration.CreateOrDefault<ServerConfiguration>("Server");
			AuthorizationConfig = configuration.GetSection("Authorization").Create<AuthorizationConfiguration>();
		}
	}
}
