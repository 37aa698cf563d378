/*
 * Declares a single REST contract method: a GET on the resource's base path, because the URI
 * template is empty, that returns an AliveMessage.
 */
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Core.Resource
{
    public interface IMasterAliveResource
    {
        [RESTMethod(Method = HTTPMethod.GET , URITemplate = "" , Public = false, ID="fffe3867-cf4e-4dfe-80d9-50d5cc464d55")]
        AliveMessage Get();
    }
}
