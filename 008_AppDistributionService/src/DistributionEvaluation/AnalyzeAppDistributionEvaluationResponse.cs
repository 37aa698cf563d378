/*
 * Turns rule-evaluation responses into the deployment ids an app may go to. A deployment qualifies
 * when its first "App" result grants the Distribute privilege on that app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution.Response;

namespace AppDistributionService.DistributionEvaluation
{
    public static class AnalyzeAppDistributionEvaluationResponse
    {
        private const string ResourceType = "App";

        /// <summary>
        /// Ids keep first-seen order and duplicates are skipped. Guid.Parse throws a
        /// FormatException on a non-GUID response Id, which ends the whole call.
        /// </summary>
        public static List<Guid> ValidDeployments(DistributionRulesEvaluationResponses responses, string appId)
        {
            var deploymentIds = new List<Guid>();
            responses.ForEach(response =>
            {
                if (!DistributeAppToDeployment(response, appId)) return;
                if (!deploymentIds.Contains(Guid.Parse(response.Id)))
                    deploymentIds.Add(Guid.Parse(response.Id));
            });

            return deploymentIds;
        }

        private static bool DistributeAppToDeployment(DistributionRulesEvaluationResponseItem response,
            string appId)
        {
            foreach (var result in response.Result)
            {
                if (result.ResourceType != ResourceType) continue;
                // Returns on the first "App" result, so any later "App" results in the same
                // response are never checked.
                return result.Resources.Any(resource =>
                    resource.Id == appId && resource.Privileges.Contains(DistributedPrivileges.Distribute));
            }

            return false;
        }
    }
}
