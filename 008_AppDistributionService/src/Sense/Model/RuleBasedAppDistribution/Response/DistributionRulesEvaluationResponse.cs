/*
 * Response of a distribution evaluation. The response list type derives from List, so a top-level
 * JSON array deserializes into it directly; each item's Id is read from "evaluationId".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppDistributionService.Sense.Model.RuleBasedAppDistribution.Response
{
    public class DistributionRulesEvaluationResponseItem
    {
        [JsonProperty("evaluationId")]
        public string Id { get; set; }

        [JsonProperty("result")]
        public List<DistributionResult> Result { get; set; }
    }


    public class DistributionRulesEvaluationResponses : List<DistributionRulesEvaluationResponseItem> { }
}
