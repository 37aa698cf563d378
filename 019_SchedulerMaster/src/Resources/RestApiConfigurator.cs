/*
 * Maps REST resource interfaces to URL paths on a REST engine. Each route can be gated by an
 * optional predicate keyed by the resource type.
 */
using System;
using System.Collections.Generic;

using Garvovex.Sense.Common.Communication.REST.Server;

namespace Scheduler.Master.Resources
{
    public static class RestApiConfigurator
    {
        private static void RegisterRoute<T>(this IRESTEngine restEngine, string path, IDictionary<Type, Func<bool>> conditionalRegistrations)
        {
            // A route is mapped when there is no dictionary, when its type has no entry, or when
            // its entry returns true. Only an entry that returns false skips the route.
            if (conditionalRegistrations == null || (!conditionalRegistrations.TryGetValue(typeof(T), out var register) || register()))
            {
                restEngine.Configuration.Routes.Map<T>(path);
            }
        }

        public static class Monitor
        {
            /// <summary>
            /// Fixed port for the monitoring API.
            /// </summary>
            public static int Port => 5252;

            public static void RegisterRoutes(
                IRESTEngine restEngine,
                IDictionary<Type, Func<bool>> conditionalRegistrations = null)
            {
                RegisterRoute<ISlaveManagerResource>(restEngine, "/slaves", conditionalRegistrations);
            }
        }
    }
}
