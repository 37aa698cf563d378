using AppDistributionService.Model;
using AppDistributionService.Sense.Model;

namespace AppDistributionService.Authorization.Filters
{
    /// <summary>
    /// Logic for validating a given environment item with a resource request from Garvovex Sense
    /// Each distribution can use multiple resources from QS and must implement a custom filter to validate if a user has access to the resource  
    /// i.e. A distribution having a source app id uses a resource named "App" in QS, meaning in order to validate if a user has access to the item we need to validate the resource with Garvovex Sense. 
    /// </summary>
    public interface IFilter
    {
        /// <summary>
        /// Tells whether a response item from the rules service refers to the resource behind the
        /// status.
        /// </summary>
        bool Validate(SecurityRulesEvaluationResponseItem evaluationResponseItem, AppDistributionStatus status);

        RulesEvaluationRequestItem CreateItem(AppDistributionStatus status);
    }
}
