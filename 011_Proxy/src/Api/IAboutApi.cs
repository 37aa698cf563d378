using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Proxy.Api
{
    /// <summary>
    /// What the proxy's REST API is: the service and its version, and the OpenAPI description
    /// of each of its interfaces.
    /// </summary>
    public interface IAboutApi
    {
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "", Public = true, ID = "6f1f6c1e-2a5b-4f4e-9d51-0c8f1b1f7a01")]
        JObject GetAbout();

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/openapi", Public = true, ID = "6f1f6c1e-2a5b-4f4e-9d51-0c8f1b1f7a02")]
        IList<string> GetOpenApiInterfaces();

        /// <summary>
        /// Answers 404 for an unknown interface name.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/openapi/{interfaceName}", Public = true, ID = "6f1f6c1e-2a5b-4f4e-9d51-0c8f1b1f7a03")]
        JObject GetOpenApi(string interfaceName);
    }
}
