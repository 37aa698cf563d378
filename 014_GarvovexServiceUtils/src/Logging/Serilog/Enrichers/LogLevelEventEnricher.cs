/*
 * Adds a LogLevel property holding an upper-case short name for the Serilog level, such as INFO
 * for Information or WARN for Warning.
 */
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public class LogLevelEventEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // AddPropertyIfAbsent keeps a LogLevel property the event already has instead of
            // overwriting it.
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(
                    name: "LogLevel",
                    value: ToText(logEvent.Level)));
        }

        private object ToText(LogEventLevel logEventLevel)
        {
            switch (logEventLevel)
            {
                case LogEventLevel.Verbose:
                    return "TRACE";
                case LogEventLevel.Debug:
                    return "DEBUG";
                case LogEventLevel.Information:
                    return "INFO";
                case LogEventLevel.Warning:
                    return "WARN";
                case LogEventLevel.Error:
                    return "ERROR";
                case LogEventLevel.Fatal:
                    return "FATAL";
                default:
                    // Reached only for values outside the six named levels, which then print as
                    // the enum's own text, a number for undefined values.
                    return logEventLevel.ToString();
            }
        }
    }
    public static class LogLevelEventEnricherExtension
    {
        /// <summary>
        /// Registers the enricher through Serilog's enrichment configuration and rejects a null
        /// configuration object.
        /// </summary>
        public static LoggerConfiguration WithLogLevel(this
            LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            return enrichmentConfiguration.With<LogLevelEventEnricher>();
        }
    }
}
