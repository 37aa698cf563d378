/*
 * JSON shape of an evaluated subject; AuthorizationProperties is untyped, so any object shape is
 * serialized as given.
 */
using Newtonsoft.Json;

namespace AppDistributionService.Sense.Model
{
    public class DistributedSubject
    {
        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("evaluationId")]
        public string EvaluationId { get; set; }
        
        [JsonProperty("authorizationProperties")]
        public object AuthorizationProperties { get; set; }
    }
}
