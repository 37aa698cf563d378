/*
 * Tags each Serilog event with an EventType taken from its message template text, not the rendered
 * message, so all events from one template share one eight-hex-digit identifier across runs.
 */
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public class EventTypeLogEventEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(
                    name: "EventType",
                    value: StableHash(logEvent.MessageTemplate.Text).ToString("X8")));
        }

        /// <summary>
        /// 32-bit FNV-1a over UTF-16 code units; unchecked lets the multiply wrap modulo 2^32, and
        /// unlike string.GetHashCode the result stays the same between processes.
        /// </summary>
        private static uint StableHash(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in text)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return hash;
            }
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
