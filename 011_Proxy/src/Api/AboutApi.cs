/*
 * Answers the proxy's about and OpenAPI routes from four static references set by Initialize.
 * Until Initialize is called, GetAbout returns nulls for those fields, the interface list is
 * empty, and every OpenAPI lookup fails with not found.
 */
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Proxy.OpenApi;
using Proxy.Settings;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Exceptions;

namespace Proxy.Api
{
    /// <summary>
    /// Initialize is called by the REST server once its engine exists; the API answers from what
    /// it was given there.
    /// </summary>
    public class AboutApi : IAboutApi
    {
        /// <summary>
        /// These fields are static, so every instance shares the values from the last Initialize
        /// call.
        /// </summary>
        private static IRESTEngineConfiguration _engineConfiguration;
        private static IProxyConfiguration _proxyConfiguration;
        private static IProxyEnvironment _environment;
        private static IOpenApiInfo _openApiInfo;

        public static void Initialize(IRESTEngineConfiguration engineConfiguration, IProxyConfiguration proxyConfiguration,
            IProxyEnvironment environment, IOpenApiInfo openApiInfo)
        {
            _engineConfiguration = engineConfiguration;
            _proxyConfiguration = proxyConfiguration;
            _environment = environment;
            _openApiInfo = openApiInfo;
        }

        public JObject GetAbout()
        {
            // buildVersion prefers the informational version attribute and falls back to the
            // assembly version when that attribute is missing.
            var assembly = typeof(AboutApi).Assembly;
            return new JObject
            {
                ["service"] = _environment?.ProxyConnectionName,
                ["buildVersion"] = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly.GetName().Version.ToString(),
                ["hostName"] = _environment?.HostName,
                ["restListenPort"] = _engineConfiguration?.ListenerPort,
                ["proxyServiceId"] = _proxyConfiguration?.ProxySettings?.ProxyService?.ID.ToString(),
                ["interfaces"] = new JArray(GetOpenApiInterfaces())
            };
        }

        public IList<string> GetOpenApiInterfaces()
        {
            // A fresh empty list is returned rather than null, so the about answer always has an
            // interfaces array.
            return _openApiInfo?.GetInterfaces() ?? new List<string>();
        }

        public JObject GetOpenApi(string interfaceName)
        {
            // A known interface whose description comes back null also ends in not found.
            return _openApiInfo?.GetOpenApi(interfaceName) ?? throw BackendException.NotFound(() => "No OpenAPI description for " + interfaceName);
        }
    }
}
