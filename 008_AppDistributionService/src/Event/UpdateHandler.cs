/*
 * Handles app update notifications by syncing the app to the deployments its distribution rules
 * select. HandleEvent parses the resource id, SetAppMetaData fills a SyncAppContext from the QRS
 * app record, and GetDeployments filters the deployment list through rule evaluation. The sync
 * workflow runs with the resulting list and the context. A missing app, an unpublished app or a
 * failed metadata read ends processing quietly after logging. An empty deployment list or a failed
 * rule evaluation produces an empty list, and the workflow still runs with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppDistributionService.DistributionEvaluation;
using AppDistributionService.Model;
using AppDistributionService.Sense;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution.Response;
using AppDistributionService.Workflow;
using AppDistributionService.Workflow.Interfaces;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.MessageQueue.Handlers;
using IHybridDeploymentRestClient = AppDistributionService.Deployments.IHybridDeploymentRestClient;

namespace AppDistributionService.Event
{
    public class UpdateHandler : HandlerBase, IEventHandler<UpdateNotificationsEvent>
    {
        private readonly ISyncAppWorkflow _syncWorkflow;
        private readonly IHybridDeploymentRestClient _hybridDeploymentClient;
        private readonly IQrsRestClient _qrsClient;
        private readonly IDistributionConfiguration _distributionConfiguration;

        public UpdateHandler(
            ISyncAppWorkflow syncWorkflow,
            IHybridDeploymentRestClient hybridDeploymentClient,
            IQrsRestClient qrsClient,
            IDistributionConfiguration distributionConfiguration) :
            base(LoggingProvider.CreateLogger<UpdateHandler>())
        {
            _syncWorkflow = syncWorkflow;
            _hybridDeploymentClient = hybridDeploymentClient;
            _qrsClient = qrsClient;
            _distributionConfiguration = distributionConfiguration;
        }

        public Task HandleEvent(UpdateNotificationsEvent eventInfo)
        {
            Logger.LogInformation("Processing notification: {event_info}", eventInfo);
            // Guid.Parse throws a FormatException for a malformed ResourceId before any processing
            // starts, and that exception is not caught here.
            return HandleUpdateAppEvent(Guid.Parse(eventInfo.ResourceId));
        }

        private async Task HandleUpdateAppEvent(Guid appId)
        {
            Logger.LogInformation("Processing update notification for app {app_id}", appId);

            // Preparing the list of parameters to pass on to the sync app workflow
            var context = new SyncAppContext();

            // fetch app metadata
            if (!await SetAppMetaData(appId, context))
            {
                // A false result has already been logged by SetAppMetaData, whether the app was
                // missing or the read failed.
                return;
            }

            if (!context.IsPublished)
            {
                Logger.LogInformation("App with id {app_Id} is not published! Gracefully terminating Publish app flow and deleting post in MQ", appId);
                return;
            }

            //get deployments that match predefined criteria for distribution of the app
            var validDeployments = await GetDeployments(appId);

            // validDeployments can be empty here when there are no deployments or when rule
            // evaluation failed.
            await RunWorkflow(validDeployments, _syncWorkflow, context);
        }

        private async Task<bool> SetAppMetaData(Guid appId, SyncAppContext ctx)
        {
            try
            {
                // fetch app metadata
                dynamic app = await _qrsClient.GetAppById(appId);
                ctx.OperationDescription = $"Find Qrs app for id = '{appId}'";

                if (app == null)
                {
                    Logger.LogInformation("App with id {app_Id} not found! Gracefully terminating Publish app flow and deleting post in MQ", appId);
                    return false;
                }

                ctx.IsPublished = app?.published;
                ctx.AppId = app?.id;
                // If the app has no customProperties, Enumerable.Where throws on the null source
                // inside GetCollections. The catch below logs it, and the flow ends with false.
                ctx.Collections = GetCollections(app);
                ctx.AppName = app?.name;

                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Metadata update for app with qrs id {app_Id} failed, failed to read app. {message}", appId, e.Message);
            }

            return false;
        }

        private async Task<List<object>> GetDeployments(Guid appId)
        {
            List<object> deployments = await _hybridDeploymentClient.GetDeployments(10000);

            // Rule evaluation is skipped when nothing is deployed, so QRS is only asked to
            // evaluate against a non-empty list.
            if (!deployments.Any())
            {
                Logger.LogInformation("No deployments! Gracefully terminating Publish app flow and deleting post in MQ");
                return new List<object>();
            }

            DistributionRulesEvaluationResponses response;
            try
            {
                // The request covers every fetched deployment for this one app, identified by its
                // GUID string.
                response = await _qrsClient.EvaluateDistributionRules(DistributionRulesEvaluationRequestFactory.Create(deployments, appId.ToString()));
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to evaluate request parts or all of the request data is missing for {app_Id}. Terminating Publish app flow and deleting post in MQ {message}", appId, e.Message);
                return new List<object>();
            }

            // The evaluation response is matched against the full deployment list, and only the
            // deployments it keeps are returned.
            var validDistribution = new DistributeAppToDeployments(deployments, response, appId);
            return validDistribution.Deployments;
        }

        private List<string> GetCollections(dynamic app)
        {
            IEnumerable<dynamic> customProperties = app?.customProperties;
            // The property name is compared in lower case, so "Tags" and "TAGS" both match. Each
            // matching property adds one entry. For example, Tags=finance, tags=hr and region=eu
            // give ["finance", "hr"].
            var collections = customProperties.Where(i => ((string)i.definition.name).ToLower() == "tags").Select(i => i.value.ToString()).Cast<string>().ToList();

            if (!collections.Any())
            {
                // Apps without any tags property still get exactly one collection, the configured
                // default.
                collections = new List<string> { _distributionConfiguration.DefaultCollectionName };
            }

            return collections;
        }
    }
}
