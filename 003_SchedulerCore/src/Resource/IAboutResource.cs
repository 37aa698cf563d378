/*
 * Two non-public GET routes: one lists interface names, and one returns a named interface's
 * OpenAPI document. The master engine mounts both under /about.
 */
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Scheduler.Core.Resource
{
    public interface IAboutResource
    {
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/openapi", Public = false, ID = "4eadfcb2-3b2d-4010-be8d-c22e223a0f15")]
        List<string> GetInterfaces();

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/openapi/{interfaceName}", Public = false, ID = "845fa020-0e5b-4af8-a408-7dd0738fc251")]
        object GetOpenApiSpec(string interfaceName);
    }
}
