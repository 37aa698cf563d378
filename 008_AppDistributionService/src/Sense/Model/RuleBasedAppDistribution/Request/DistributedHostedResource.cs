/*
 * Request-side JSON shape for hosted resources in a distribution evaluation: a resource type plus
 * its ids.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model.RuleBasedAppDistribution.Request
{
    public class DistributedHostedResource
    {
        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("ids")]
        public List<string> Ids { get; set; }
    }
}
