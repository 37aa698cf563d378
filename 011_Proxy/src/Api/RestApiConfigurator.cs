/*
 * Creates the REST engine and maps the API interfaces onto their paths. RegisterRoute consults an
 * optional predicate per interface type. An interface is skipped only when its type has an entry
 * whose function returns false; a null dictionary or a missing entry always maps it.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Proxy.Api
{
    public static class RestApiConfigurator
    {
        private static void RegisterRoute<T>(this IRESTEngine restEngine, string path, IDictionary<Type, Func<bool>> conditionalRegistrations)
        {
            // Shorthand for calling restEngine.Configuration.Routes
            var routes = restEngine.Configuration.Routes;

            if (conditionalRegistrations != null && conditionalRegistrations.TryGetValue(typeof(T), out Func<bool> shouldRegister))
            {
                if (!shouldRegister())
                    return;
            }

            routes.Map<T>(path);
        }

        public static class Main
        {
            public static IRESTEngine CreateEngine(IRESTEngineFactory factory, int port, string connectionName, string temporaryPath = null)
            {
                // Every route is served under the "/qps" prefix with metrics enabled, and
                // temporaryPath is passed through as given.
                return factory.Create("/qps", port, connectionName, enableMetrics: true, temporaryPath: temporaryPath);
            }

            public static void RegisterRoutes(IRESTEngine restEngine, IDictionary<Type, Func<bool>> conditionalRegistrations = null)
            {
                restEngine.RegisterRoute<IAboutApi>("/about", conditionalRegistrations);
                restEngine.RegisterRoute<IInternalManagementApi>("/internal/management", conditionalRegistrations);
                // IProxyApi is mapped at an empty path, directly under the engine's prefix.
                restEngine.RegisterRoute<IProxyApi>(string.Empty, conditionalRegistrations);
            }
        }
    }
}
