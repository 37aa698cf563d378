/*
 * Request-side subject for distribution evaluation; unlike the Sense.Model variant, its
 * authorization properties are typed as a string-keyed dictionary.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model.RuleBasedAppDistribution.Request
{
    public class DistributedSubject
    {
        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("evaluationId")]
        public string EvaluationId { get; set; }

        [JsonProperty("authorizationProperties")]
        public Dictionary<string, object> AuthorizationProperties { get; set; }
    }
}
