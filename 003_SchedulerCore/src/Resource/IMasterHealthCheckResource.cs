/*
 * Declares one parameterless GET on the resource's base path whose health-check result comes back
 * as a plain string.
 */
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Scheduler.Core.Resource
{
    public interface IMasterHealthCheckResource
    {
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "", Public = false, ID="87f63836-62f1-4314-bba7-bd621a31d259")]
        string HealthCheck();

    }
}
