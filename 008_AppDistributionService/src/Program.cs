/*
 * Builds and runs a Kestrel web host whose content root is the executable's folder. Configuration
 * layers JSON settings files, command-line arguments and environment variables. While
 * configuration is set up, a LOGPATH process variable is derived from it, and Serilog logging is
 * then configured from the same configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging.Serilog;

namespace AppDistributionService
{
	public class Program
	{
		public static void Main(string[] args)
		{
			// The assembly's folder, not the working directory, becomes the content root, so the
			// appsettings files are read from beside the executable.
			var executableLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var host = new WebHostBuilder()
				.UseKestrel()
				.UseContentRoot(executableLocation)
				.ConfigureAppConfiguration((hostingContext, config) =>
				{
					var env = hostingContext.HostingEnvironment;
					config.SetBasePath(env.ContentRootPath)
						  .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
						  .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true)
						  .AddCommandLine(args)
						  .AddEnvironmentVariables();

					UpdateLogPath(args, config);
				})
				.ConfigureLogging((hostingContext, logging) =>
				{
					SerilogBootStrapper.ConfigureLogging(logging, hostingContext.Configuration);
				})
				.UseStartup<Startup>()
				.ConfigureServices(services =>
				{
					// Registered on the host so that Startup's constructor can receive it.
					services.AddSingleton<IStartupConfigurationService, StartupConfigurationService>();
				})
				.Build();

			host.Run();
		}

		private static void UpdateLogPath(string[] args, IConfigurationBuilder config)
		{
			var configuration = config.Build();
			var rawConfigLogPath = configuration["Server:Environment:LOGPATH"];
			var configLogPath = rawConfigLogPath == null ? null : Environment.ExpandEnvironmentVariables(rawConfigLogPath);
			// A /LogPath= argument wins over configuration and has its 9-character prefix
			// stripped, so /LogPath=D:\logs gives D:\logs. Only the configuration value gets %VAR%
			// expansion. With neither present, LOGPATH is set to null, which removes the variable.
			var configOrCommandLineLogPath = args.FirstOrDefault(s => s.StartsWith("/LogPath="))?.Remove(0, 9) ?? configLogPath;
			Environment.SetEnvironmentVariable("LOGPATH", configOrCommandLineLogPath);
		}
	}
}
