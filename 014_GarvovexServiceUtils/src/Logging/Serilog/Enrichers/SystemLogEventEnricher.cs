/*
 * Adds User, Domain, ServiceUser and MachineName properties from SystemInfoProvider to every
 * event, leaving any same-named property the event already has.
 */
using System;
using Garvovex.ServiceUtils.Logging.Serilog.InformationProviders;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public class SystemLogEventEnricher : ILogEventEnricher
    {
        private readonly ISystemInfoProvider _info;

        public SystemLogEventEnricher()
        {
            // Uses the concrete provider directly, so values come from the process environment.
            _info = new SystemInfoProvider();
        }

        /// <summary>
        /// The provider reads the environment on each property access, so each event gets current
        /// values rather than cached ones.
        /// </summary>
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(
                    name: "User",
                    value: _info.User));
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(
                    name: "Domain",
                    value: _info.Domain));
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(
                    name: "ServiceUser",
                    value: _info.ServiceUser));
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(
                    name: "MachineName",
                    value: _info.MachineName));

        }
    }

    public static class SystemLogEventEnricherExtension
    {
        /// <summary>
        /// Registers one enricher instance with Serilog and throws ArgumentNullException for a null
        /// configuration.
        /// </summary>
        public static LoggerConfiguration WithSystemVariables(this
            LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            return enrichmentConfiguration.With<SystemLogEventEnricher>();
        }
    }
}
