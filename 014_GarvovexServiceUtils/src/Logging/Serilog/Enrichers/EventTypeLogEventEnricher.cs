using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public class EventTypeLogEventEnricher : ILogEventEnricher
    {
        /// <summary>
        /// The hash of the template text, not of the rendered message, so every event from one
        /// template shares an EventType whatever its arguments. An existing EventType is kept.
        /// </summary>
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(
                    name: "EventType",
                    value: logEvent.MessageTemplate.Text.GetHashCode().ToString("X8")));
        }
    }
    public static class EventTypeLogEventEnricherExtension
    {
        public static LoggerConfiguration WithEventType(this
            LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            return enrichmentConfiguration.With<EventTypeLogEventEnricher>();
        }
    }
}
