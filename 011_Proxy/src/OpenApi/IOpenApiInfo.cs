/*
 * Declares listing interface names and fetching a JObject document for one name.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Proxy.OpenApi
{
    public interface IOpenApiInfo
    {
        IList<string> GetInterfaces();
        JObject GetOpenApi(string interfaceName);
    }
}
