/*
 * Route setup for the monitoring REST server. Monitor fixes the base path and port and maps the
 * IMetrics resource, with optional gating per resource type.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Scheduler.Monitoring.Resource
{
    public static class RestApiConfigurator
    {
        private static void RegisterRoute<T>(this IRESTEngine restEngine, string path, IDictionary<Type, Func<bool>> conditionalRegistrations)
        {
            Func<bool> condition;
            // A route is mapped unless a condition is registered for T and that condition returns
            // false. A null dictionary, or one with no entry for T, maps the route, and a
            // condition is invoked only when one is present.
            if(conditionalRegistrations == null ||
                !conditionalRegistrations.TryGetValue(typeof(T), out condition) ||
                condition.Invoke())
            {
                restEngine.Configuration.Routes.Map<T>(path);
            }
        }

        public static class Monitor
        {
            public static int Port => 5252;

            public static IRESTEngine CreateEngine(IRESTEngineFactory factory, string connectionName, string temporaryPath = null)
            {
                return factory.Create("/monitor", Port, connectionName, false, temporaryPath);
            }

            public static void RegisterRoutes(IRESTEngine restEngine, IDictionary<Type, Func<bool>> conditionalRegistrations = null)
            {
                restEngine.RegisterRoute<IMetrics>("/monitor", conditionalRegistrations);
            }
        }
    }
}
