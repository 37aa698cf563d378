using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging.Serilog.Enrichers;

namespace Garvovex.ServiceUtils.Logging.Serilog
{
    /// <summary>
    /// Replaces the host's log providers with Serilog, writing to the console and to a file in the
    /// LOGPATH directory, at the level of the "Logging" section (Information when absent).
    /// </summary>
    public static class SerilogBootStrapper
    {
        public static ILoggingBuilder ConfigureLogging(ILoggingBuilder logging, IConfiguration configuration)
        {
            var loggingConfig = configuration.CreateOrDefault("Logging", new LoggingConfiguration { LogLevel = global::Serilog.Events.LogEventLevel.Information });
            var logPath = Environment.GetEnvironmentVariable("LOGPATH");
            var name = Assembly.GetEntryAssembly()?.GetName().Name ?? "service";
            const string template = "{Timestamp:yyyy-MM-ddTHH:mm:ss.fffzzz} {LogLevel} [{SourceContext}] {Message:lj}{NewLine}{Exception}";

            var loggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.Is(loggingConfig.LogLevel)
                // The framework's own request and HTTP client traces only from warnings up.
                .MinimumLevel.Override("Microsoft", global::Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("System", global::Serilog.Events.LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .Enrich.WithSequence()
                .Enrich.WithLogLevel()
                .Enrich.WithEventType()
                .Enrich.WithSystemVariables()
                .WriteTo.Console(outputTemplate: template);

            if (!string.IsNullOrWhiteSpace(logPath))
            {
                Directory.CreateDirectory(logPath);
                loggerConfiguration = loggerConfiguration.WriteTo.File(Path.Combine(logPath, $"{name}.log"), outputTemplate: template);
            }

            logging.ClearProviders();
            logging.SetMinimumLevel(LogLevel.Trace);
            logging.AddSerilog(loggerConfiguration.CreateLogger(), dispose: true);
            return logging;
        }
    }
}
