/*
 * Serves the list of API interfaces and their OpenAPI documents, rewritten for the caller.
 * GetOpenApiSpec checks the name, takes a parsed document from IOpenApiInfo, sets host to
 * host:port and then sets or drops schemes. Forwarded host, port and protocol values on the
 * current HTTP request take precedence. Otherwise the local scheduler's configured host name and
 * the interface's fixed port are used. The registered OpenApiInfo parses a new JObject on every
 * call, so these edits never reach the stored text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Communication.Server;
using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Communication.Settings;
using Scheduler.Core.OpenApi;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Resource;

namespace Scheduler.Core.Resource
{
    internal class AboutResource : IAboutResource
    {
        private const string OPENAPI_HOST_PROPERTY = "host";
        private const string OPENAPI_BASEPATH_PROPERTY = "basePath";
        private const string OPENAPI_SCHEMES_PROPERTY = "schemes";

        private readonly ISettingsManager _settingsManager;
        private readonly IOpenApiInfo _openApiInfo;
        private readonly ICallContext _callContext;

        public AboutResource(ISettingsManager settingsManager, IOpenApiInfo openApiInfo, ICallContext callContext)
        {
            _settingsManager = settingsManager;
            _openApiInfo = openApiInfo;
            _callContext = callContext;
        }

        public List<string> GetInterfaces()
        {
            return _openApiInfo.GetInterfaces().ToList();
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider")]
        public object GetOpenApiSpec(string name)
        {
            // Names match ignoring case, so "master" passes. A name the enum rejects ends in
            // NotFound before any document is read.
            if (!Enum.TryParse(name, true, out OpenApiInfo.InterfaceName interfaceName))
                throw BackendException.NotFound();
            var openApi = _openApiInfo.GetOpenApi(name);
            // Null here means the name parsed but no stored document matched it, which is reported
            // as a server error rather than not found.
            if (openApi == null)
                throw BackendException.InternalServerError();
            SetHostProperty(openApi, interfaceName);
            SetSchemeProperty(openApi);

            return openApi;
        }

        /// <summary>
        /// Tries the forwarded host first, then the local scheduler's configured host name, with a
        /// placeholder when no local scheduler exists. Any exception gives a second placeholder
        /// instead of failing the spec request.
        /// </summary>
        private string GetHost()
        {
            try
            {
                if (_callContext.HttpRequest.TryGetForwardedHost(out var host))
                    return host;
                var localScheduler = _settingsManager.LocalScheduler;
                return localScheduler == null ? "<not configured>" : localScheduler.ServerNodeConfiguration.HostName;
            }
            catch (Exception)
            {
                return "<unknown>";
            }
        }

        private void SetHostProperty(JObject openApi, OpenApiInfo.InterfaceName interfaceName)
        {
            // Example: with no forwarded host or port, a local host name sched01 and the Master
            // interface, the result is "sched01:5050". AsInvariant keeps the port free of culture
            // formatting.
            var host = ((FormattableString)$@"{GetHost()}:{GetPort(interfaceName)}").AsInvariant();
            // Passing the basePath token inserts host just before basePath when the document has
            // one. Without basePath, SetProperty assigns host by name.
            SetProperty(openApi, OPENAPI_HOST_PROPERTY, host, openApi[OPENAPI_BASEPATH_PROPERTY]);
        }

        /// <summary>
        /// A forwarded port wins. Otherwise each interface maps to its engine's fixed port: Master
        /// 5050, Slave 5151, and Monitor from the monitoring configurator. The default branch gives
        /// -1 only for a value outside the three names.
        /// </summary>
        private int GetPort(OpenApiInfo.InterfaceName interfaceName)
        {
            if (!_callContext.HttpRequest.TryGetForwardedPort(out int port))
            {
                switch (interfaceName)
                {
                    case OpenApiInfo.InterfaceName.Master:
                        port = RestApiConfigurator.Master.Port;
                        break;
                    case OpenApiInfo.InterfaceName.Slave:
                        port = RestApiConfigurator.Slave.Port;
                        break;
                    case OpenApiInfo.InterfaceName.Monitor:
                        port = Scheduler.Monitoring.Resource.RestApiConfigurator.Monitor.Port;
                        break;
                    default:
                        port = -1;
                        break;
                }
            }

            return port;
        }

        private void SetSchemeProperty(JObject openApi)
        {
            // Without a forwarded protocol, the schemes entry is removed, matched ignoring case.
            // With one, schemes becomes a one-item array such as ["https"], replacing any existing
            // list.
            if (!_callContext.HttpRequest.TryGetForwardedProtocol(out string protocol))
            {
                openApi.Property(OPENAPI_SCHEMES_PROPERTY, StringComparison.OrdinalIgnoreCase)?.Remove();
                return;
            }

            SetProperty(openApi, OPENAPI_SCHEMES_PROPERTY, new JArray(protocol));
        }

        /// <summary>
        /// addBefore must be a property value inside openApi, because its Parent is the JProperty
        /// that the new property is placed in front of. A null addBefore sets or overwrites the
        /// named property directly.
        /// </summary>
        private void SetProperty(JObject openApi, string name, JToken value, JToken addBefore = null)
        {
            if (addBefore != null)
            {
                addBefore.Parent.AddBeforeSelf(new JProperty(name, value));
                return;
            }

            openApi[name] = value;
        }
    }
}
