/*
 * Request element naming a resource type and the ids of the hosted resources of that type to
 * evaluate distribution rules against, sent as resourceType and ids.
 */
namespace QdcCatalogService.Sense.Model.RuleBasedQvdRegistry.Request
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    public class DistributedHostedResource
    {
        [Newtonsoft.Json.JsonProperty("resourceType")]
        public string ResourceType
        {
            get; set;
        }



        [Newtonsoft.Json.JsonProperty("ids")]
        public List<string> Ids
        {
            get; set;
        }

    }
}
