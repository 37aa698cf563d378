/*
 * One resource to evaluate security rules for, nested in SecurityRulesEvaluationRequest.Resources.
 * Its evaluation id is a Guid, unlike the string in DistributedSubject, and
 * SecurityRulesEvaluationResponseItem carries the same Guid field back.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class RulesEvaluationRequestItem
    {

        [Newtonsoft.Json.JsonProperty("schemaPath")]
        public string SchemaPath
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("resourceType")]
        public string ResourceType
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("evaluationId")]
        public System.Guid EvaluationId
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
