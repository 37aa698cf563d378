/*
 * Declares a single GET on the resource's base path, via the empty URI template, that returns an
 * AliveMessage.
 */
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Core.Resource
{
    public interface ISlaveAliveResource
    {
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "", Public = false, ID="6598b1eb-438e-425d-a1e5-fb493aa8235d")]
        AliveMessage Get();
    }
}
