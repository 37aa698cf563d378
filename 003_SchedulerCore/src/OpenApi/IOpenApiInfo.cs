/*
 * Lists interface names and returns one interface's OpenAPI document, or null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Scheduler.Core.OpenApi
{
    public interface IOpenApiInfo
    {
        IList<string> GetInterfaces();

        JObject GetOpenApi(string interfaceName);
    }
}
