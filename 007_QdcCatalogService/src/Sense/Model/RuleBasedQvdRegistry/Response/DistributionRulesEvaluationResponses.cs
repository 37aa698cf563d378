/*
 * A JSON array of evaluation outcomes deserializes straight into this list, one item per array
 * element.
 */
namespace QdcCatalogService.Sense.Model.RuleBasedQvdRegistry.Response
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    public class DistributionRulesEvaluationResponses : List<DistributionRulesEvaluationResponseItem>
    {
    }
}
