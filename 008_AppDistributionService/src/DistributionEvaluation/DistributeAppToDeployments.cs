using System;
using System.Collections.Generic;
using System.Linq;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution.Response;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.DistributionEvaluation
{
    /// <summary>
    ///     Distribute an app to specifi deployments
    /// </summary>
    public class DistributeAppToDeployments
    {
        /// <summary>
        /// Kept as given; filtered lazily in Deployments, so entries must expose an id convertible
        /// to Guid.
        /// </summary>
        private readonly List<dynamic> _deployments;
        private readonly List<Guid> _ids;

        /// <summary>
        ///     Initialiize
        /// </summary>
        /// <param name="deployments">All deployments that the user have access to</param>
        /// <param name="response">Result from Policies.Engine</param>
        public DistributeAppToDeployments(List<dynamic> deployments, DistributionRulesEvaluationResponses response, Guid appId)
        {
            _deployments = deployments;
            ILogger logger = LoggingProvider.CreateLogger<DistributeAppToDeployments>();

            // Evaluated once here; Deployments reuses this list on every read without
            // re-evaluating the response.
            _ids = AnalyzeAppDistributionEvaluationResponse.ValidDeployments(response, appId.ToString());

            if (_ids.Any())
            {
                logger.LogInformation("App {app_Id} is valid for distribution to {ids_Count} deployments", appId, _ids.Count);
            }
            else
            {
                logger.LogInformation("App {app_Id} is not valid for distribution", appId);
            }
        }

        /// <summary>
        ///     Get deployments that are valid to distribute to
        /// </summary>
        public List<dynamic> Deployments
        {
            get
            {
                // With no valid ids an empty list is returned, so _deployments is never
                // enumerated.
                if (!_ids.Any()) return new List<dynamic>();

                // The cast throws if a deployment's id cannot be cast to Guid; order of
                // _deployments is preserved.
                return _deployments.Where(d => _ids.Contains((Guid)d.id)).ToList();
            }
        }
    }
}
