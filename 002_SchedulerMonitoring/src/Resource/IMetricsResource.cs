/*
 * Declares a non-public GET endpoint at /metrics that returns the list of simple performance
 * counters.
 */
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Resource
{
    public interface IMetricsResource
    {
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/metrics", Public = false, ID = "0f096d25-a0ca-4b98-b24c-733b0f2b1bb6")]
        List<SimplePerformanceCounter> GetPerformanceCounters();
    }
}
