/*
 * One resource in a distribution result: its id and the privileges the evaluation granted on it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model.RuleBasedAppDistribution.Response
{
    public class DistributedResource
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("privileges")]
        public List<DistributedPrivileges> Privileges { get; set; }
    }
}
