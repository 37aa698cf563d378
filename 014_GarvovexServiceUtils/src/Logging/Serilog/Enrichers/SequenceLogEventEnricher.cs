/*
 * Numbers log events with an increasing Num property starting at 1, counted per enricher instance.
 */
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public class SequenceLogEventEnricher : ILogEventEnricher
    {
        private int _num;

        public SequenceLogEventEnricher()
        {
            _num = 1;
        }

        /// <summary>
        /// The counter advances on every call, even when the event already carries Num and keeps
        /// its own value.
        /// </summary>
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(
                    name: "Num",
                    value: _num++));
        }
    }

    public static class SequenceLogEventEnricherExtension
    {
        public static LoggerConfiguration WithSequence(this
            LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            // Serilog creates one enricher instance here, so numbering runs per logger
            // configuration.
            return enrichmentConfiguration.With<SequenceLogEventEnricher>();
        }
    }
}
