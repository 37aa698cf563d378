/*
 * Groups the evaluated resources of one resource type within a distribution evaluation item.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model.RuleBasedAppDistribution.Response
{
    public class DistributionResult
    {
        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("resources")]
        public List<DistributedResource> Resources { get; set; }
    }
}
