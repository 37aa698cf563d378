/*
 * Builds a rules-evaluation request asking whether each deployment may receive one app. Each
 * deployment becomes a Deployment subject with its id and name. The app id goes into a single App
 * hosted resource, and Distribute is the only privilege requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution.Request;

namespace AppDistributionService.DistributionEvaluation
{
    public static class DistributionRulesEvaluationRequestFactory
    {
        private const string RESOURCE_TYPE_SUBJECT = "Deployment";
        private const string RESOURCE_TYPE_HOSTED = "App";

        public static DistributionRulesEvaluationRequest Create(List<dynamic> deployments, string appId)
        {
            // An empty list throws a plain Exception. This check runs before the appId check, so
            // when both inputs are invalid the deployments error wins.
            if (!deployments.Any()) throw new Exception("Missing deployments");

            if (string.IsNullOrEmpty(appId)) throw new ArgumentNullException(nameof(appId));

            var request = new DistributionRulesEvaluationRequest
            {
                Subjects = new List<DistributedSubject>(),
                HostedResources = new List<DistributedHostedResource>
                {
                    new DistributedHostedResource
                    {
                        ResourceType = RESOURCE_TYPE_HOSTED,
                        Ids = new List<string>()
                    }
                },
                Privileges = new List<DistributedPrivileges>
                {
                    DistributedPrivileges.Distribute
                }
            };

            foreach (var deployment in deployments)
            {
                request.Subjects.Add(new DistributedSubject
                {
                    ResourceType = RESOURCE_TYPE_SUBJECT,
                    EvaluationId = deployment.id?.ToString(),
                    AuthorizationProperties = new Dictionary<string, object>
                    {
                        { "Name", deployment.name }
                    }
                });
            }

            // The list built above holds exactly one hosted resource, so the app id always lands
            // in it.
            request.HostedResources.FirstOrDefault()?.Ids.Add(appId);

            return request;
        }
    }
}
