/*
 * One non-public GET route for current load, mounted under /loadbalancing on the slave engine.
 */
using Scheduler.Domain.Model;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Scheduler.Core.Resource
{
    public interface ILoadBalancingResource
    {
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/currentLoad", Public = false, ID = "d786436d-4e63-4b45-881d-5e5b529b4ed2")]
        CurrentLoad GetCurrentLoad();
    }
}
