/*
 * Request element for one subject of distribution rule evaluation: its resource type, an
 * evaluation id string, the same key the response items carry, and free-form authorization
 * properties sent as a JSON object.
 */
namespace QdcCatalogService.Sense.Model.RuleBasedQvdRegistry.Request
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    public class DistributedSubject
    {
        [Newtonsoft.Json.JsonProperty("resourceType")]
        public string ResourceType
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("evaluationId")]
        public string EvaluationId
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("authorizationProperties")]
        public Dictionary<string, object> AuthorizationProperties
        {
            get; set;
        }

    }
}
