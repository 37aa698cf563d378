/*
 * Request body for distribution rule evaluation: subjects, hosted resources and privileges.
 * QrsRestClient serializes it and refuses it before sending when Subjects is empty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model.RuleBasedAppDistribution.Request
{
    public class DistributionRulesEvaluationRequest
    {
        [JsonProperty("subjects")]
        public List<DistributedSubject> Subjects { get; set; }

        [JsonProperty("hostedResources")]
        public List<DistributedHostedResource> HostedResources { get; set; }

        [JsonProperty("privileges")]
        public List<DistributedPrivileges> Privileges { get; set; }
    }
}
