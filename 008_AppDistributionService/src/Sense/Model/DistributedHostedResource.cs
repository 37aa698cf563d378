/*
 * JSON shape naming a resource type and the ids of resources of that type.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model
{
    public class DistributedHostedResource
    {
        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("ids")]
        public List<string> Ids { get; set; }
    }
}
