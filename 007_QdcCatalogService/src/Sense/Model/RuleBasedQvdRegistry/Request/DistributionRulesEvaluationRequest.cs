/*
 * Top-level distribution rule evaluation request with lists of subjects, hosted resources and
 * privileges under subjects, hostedResources and privileges; DistributedPrivileges is also the
 * type of the privileges returned per resource in the response.
 */
namespace QdcCatalogService.Sense.Model.RuleBasedQvdRegistry.Request
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    public class DistributionRulesEvaluationRequest
    {

        [Newtonsoft.Json.JsonProperty("subjects")]
        public List<DistributedSubject> Subjects
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("hostedResources")]
        public List<DistributedHostedResource> HostedResources
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("privileges")]
        public List<DistributedPrivileges> Privileges
        {
            get; set;
        }

    }
}
