/*
 * Matches distributions to the rules service's "App" resource by their source app id. CreateItem
 * builds the request item, and Validate accepts a response item whose type equals "App" ignoring
 * case and whose ResourceId equals SourceAppId.
 */
using AppDistributionService.Model;
using AppDistributionService.Sense.Model;

namespace AppDistributionService.Authorization.Filters
{
    internal class AppFilter : IFilter
    {
        private const string RESOURCE_NAME = "App";

        public bool Validate(SecurityRulesEvaluationResponseItem evaluationResponseItem, AppDistributionStatus status) =>
            evaluationResponseItem.ResourceType.Equals(RESOURCE_NAME, System.StringComparison.OrdinalIgnoreCase) &&
            evaluationResponseItem.ResourceId == status.SourceAppId;

        public RulesEvaluationRequestItem CreateItem(AppDistributionStatus status) => new RulesEvaluationRequestItem()
        {
            ResourceType = RESOURCE_NAME,
            ResourceId = status.SourceAppId
        };
    }
}
