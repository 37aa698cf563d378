/*
 * Security rule evaluation request: a schema path, the resources to evaluate, each with its own
 * evaluation id, and the privileges to check, sent under schemaPath, resources and privileges.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;

    public class SecurityRulesEvaluationRequest
    {

        [Newtonsoft.Json.JsonProperty("schemaPath")]
        public string SchemaPath
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("resources")]
        public List<RulesEvaluationRequestItem> Resources
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("privileges")]
        public List<SecurityActions> Privileges
        {
            get; set;
        }

    }
}
