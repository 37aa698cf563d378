/*
 * Response group: a resource type and the resources of that type with their privileges; each
 * evaluation item carries a list of these groups.
 */
namespace QdcCatalogService.Sense.Model.RuleBasedQvdRegistry.Response
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    public class DistributionResult
    {
        [Newtonsoft.Json.JsonProperty("resourceType")]
        public string ResourceType
        {
            get; set;
        }



        [Newtonsoft.Json.JsonProperty("resources")]
        public List<DistributedResource> Resources
        {
            get; set;
        }

    }
}
