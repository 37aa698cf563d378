/*
 * One evaluation outcome. Id is read from the key evaluationId, not id, so it lines up with a
 * subject's EvaluationId; Result groups the resources by type.
 */
namespace QdcCatalogService.Sense.Model.RuleBasedQvdRegistry.Response
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    public class DistributionRulesEvaluationResponseItem
    {
        [Newtonsoft.Json.JsonProperty("evaluationId")]
        public string Id
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("result")]
        public List<DistributionResult> Result
        {
            get; set;
        }

    }
}
