/*
 * Builds the two REST engines. Master and Slave each create an engine on base path /qss with their
 * own fixed port, then map resource interfaces to sub-paths. Callers create the engine first and
 * register routes on it afterward. AboutResource reads the same Port values when it writes
 * host:port into OpenAPI documents, so changing a port here changes both.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Monitoring.Resource;

namespace Scheduler.Core.Resource
{
    public static class RestApiConfigurator
    {
        /// <summary>
        /// A route is skipped only when the dictionary has an entry for T and its condition returns
        /// false. A null dictionary or a missing entry maps the route. Example: {IAboutResource: ()
        /// =&gt; false} leaves /about unmapped while every other route is mapped. Each condition
        /// runs once, at registration.
        /// </summary>
        private static void RegisterRoute<T>(this IRESTEngine restEngine, string path, IDictionary<Type, Func<bool>> conditionalRegistrations)
        {
            if (conditionalRegistrations is null || !conditionalRegistrations.TryGetValue(typeof(T), out var condition) || condition())
            {
                restEngine.Configuration.Routes.Map<T>(path);
            }
        }

        public static class Master
        {
            public static int Port => 5050;

            public static IRESTEngine CreateEngine(IRESTEngineFactory factory, string connectionName, string temporaryPath = null)
            {
                return factory.Create("/qss", Port, connectionName, true, temporaryPath);
            }

            /// <summary>
            /// Only the master maps /about and /internal/management. /alive, /execution and
            /// /notifier exist on both engines but bind different interfaces.
            /// </summary>
            public static void RegisterRoutes(IRESTEngine restEngine, IDictionary<Type, Func<bool>> conditionalRegistrations = null)
            {
                restEngine.RegisterRoute<IAboutResource>("/about", conditionalRegistrations);
                restEngine.RegisterRoute<IInternalManagementResource>("/internal/management", conditionalRegistrations);

                restEngine.RegisterRoute<IMasterAliveResource>("/alive", conditionalRegistrations);
                restEngine.RegisterRoute<IMasterExecutionResource>("/execution", conditionalRegistrations); 
                restEngine.RegisterRoute<IMasterHealthCheckResource>("/health", conditionalRegistrations);
                restEngine.RegisterRoute<IMasterNotifierResource>("/notifier", conditionalRegistrations);
                restEngine.RegisterRoute<IMasterTaskResource>("/task", conditionalRegistrations);
                restEngine.RegisterRoute<ISlaveResource>("/slaves", conditionalRegistrations);
            }
        }

        public static class Slave
        {
            public static int Port => 5151;

            /// <summary>
            /// Uses the same base path as the master, so the port alone separates the two engines.
            /// </summary>
            public static IRESTEngine CreateEngine(IRESTEngineFactory factory, string connectionName, string temporaryPath = null)
            {
                return factory.Create("/qss", Port, connectionName, true, temporaryPath);
            }

            public static void RegisterRoutes(IRESTEngine restEngine, IDictionary<Type, Func<bool>> conditionalRegistrations = null)
            {
                restEngine.RegisterRoute<ILoadBalancingResource>("/loadbalancing", conditionalRegistrations);

                restEngine.RegisterRoute<ISlaveAliveResource>("/alive", conditionalRegistrations);
                restEngine.RegisterRoute<ISlaveExecutionResource>("/execution", conditionalRegistrations);
                restEngine.RegisterRoute<ISlaveNotifierResource>("/notifier", conditionalRegistrations);
                restEngine.RegisterRoute<ISlaveVerificationResource>("/verification", conditionalRegistrations);
            }
        }
    }
}
