/*
 * Syncs one app from QRS to an Elastic deployment and publishes it to the requested collections,
 * recording progress through the status manager. Run calls the steps in a fixed order because each
 * reads context values set by earlier ones: StatusId, the per-deployment Elastic client,
 * CollectionObjects, DownloadPath, EngineApp and Item. Steps set OperationDescription before their
 * work. When any step throws, FinishWithFailure marks the status failed using the last
 * description, and the exception is rethrown.
 */
using AppDistributionService.Configurations;
using AppDistributionService.Elastic;
using AppDistributionService.Elastic.Exceptions;
using AppDistributionService.Elastic.Model;
using AppDistributionService.Extensions;
using AppDistributionService.Persistence;
using AppDistributionService.Sense;
using AppDistributionService.Workflow.Interfaces;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;
using Serilog.Context;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AppDistributionService.Workflow
{
    class SyncAppWorkflow : ISyncAppWorkflow
    {
        private readonly ILogger _logger;
        private readonly IQrsRestClient _qrsRestClient;
        private readonly IElasticClientFactory _elasticClientFactory;
        /// <summary>
        /// Not readonly: Initialize replaces it on each run with a client for that run's
        /// deployment, and every later Elastic call uses it.
        /// </summary>
        private IElasticRestClient _elasticClient;
        private readonly IAppDistributionStatusManager _statusManager;
        private readonly IFileStorageAdapter _fileStorageAdapter;
        private readonly FeatureFlags _featureFlags;

        public SyncAppWorkflow(IAppDistributionStatusManager statusManager, IQrsRestClient qrsRestClient, IElasticClientFactory elasticClientFactory, IFileStorageAdapter fileStorageAdapter, FeatureFlags featureFlags)
        {
            _logger = LoggingProvider.CreateLogger<SyncAppWorkflow>();
            _qrsRestClient = qrsRestClient;
            _elasticClientFactory = elasticClientFactory;
            _statusManager = statusManager;
            _fileStorageAdapter = fileStorageAdapter;
            _featureFlags = featureFlags;
        }

        public async Task Run(IWorkflowContext ctx)
        {
            // Serilog scopes mean that every log event written during this run carries a fresh
            // transactionId and the deploymentId.
            using (LogContext.PushProperty("transactionId", Guid.NewGuid().ToString()))
            using (LogContext.PushProperty("deploymentId", ctx.DeploymentId))
            {
                try
                {
                    await InitializeStatusManager(ctx);
                    await Initialize(ctx);
                    await Start(ctx);
                    await GetCollectionsAndCreateMissing(ctx);

                    await GetQrsAppExportTicket(ctx);
                    await UploadAppToElasticEngine(ctx);
                    await UnpublishAppFromCollections(ctx);
                    await AddItem(ctx);

                    _logger.LogInformation("Publishing app {app} to {cnt} collections", ctx.AppId, ctx.CollectionObjects.Count);
                    // The status is marked finished once, after every collection is published.
                    foreach (var collection in ctx.CollectionObjects)
                    {
                        await PublishAppToElasticCollection(ctx, collection.Id, collection.Name);
                    }
                    await Finish(ctx);
                }
                catch (Exception e)
                {
                    // The failure status uses whatever OperationDescription the last step set;
                    // steps that do not set it report the previous one.
                    await FinishWithFailure(ctx, e);
                    _logger.LogError(e, "Exception thrown: {message}", e.Message);
                    throw;
                }
            }
        }

        private async Task<Stream> AppDownloadStreamFromQrs(IWorkflowContext ctx)
        {
            // Set before the download so that a failure there is reported with this app and path.
            ctx.OperationDescription = $"Download app id = '{ctx.AppId}' from Qrs using path = '{ctx.DownloadPath}'";

            try
            {
                return await _qrsRestClient.DownloadExport(ctx.DownloadPath);
            }
            catch (Exception e)
            {
                _logger.LogWarning("Exception(s) caught when initiating Qrs download stream for app {appid}. Message: {message} ", ctx.AppId, e.Message);

                throw;
            }
        }

        private async Task UploadAppToElasticEngine(IWorkflowContext ctx)
        {
            try
            {
                // The QRS stream is disposed after the upload, whichever path UploadAppToElastic
                // takes.
                using (var appStream = await AppDownloadStreamFromQrs(ctx))
                {
                    try
                    {
                        await UploadAppToElastic(ctx, appStream);
                    }
                    catch (HttpAppSizeException)
                    {
                        // Size failures get their own log entry and then also reach the general
                        // catch below and Run's catch.
                        _logger.LogError("App {appId} exceeds maximum size for deployment {deployment}",
                            ctx.AppId, ctx.DeploymentId);

                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error uploading app {appId}. Message: {message}", ctx.AppId, e.Message);

                throw;
            }
        }

        /// <summary>
        /// Collection names are matched by exact, case-sensitive string equality. For example,
        /// requesting A and B when A and C exist creates B, reloads the list, and keeps the
        /// entities for A and B while dropping C.
        /// </summary>
        private async Task GetCollectionsAndCreateMissing(IWorkflowContext ctx)
        {
            var collections = await _elasticClient.Collections.GetCollections();
            // Materialised once so that the name check below does not re-enumerate the result for
            // every requested name.
            var elasticCollectionEntities = collections.ToList();

            // Diff incoming names to existing names
            var missingCollections = ctx.Collections
                .Where(c => elasticCollectionEntities.All(c2 => c2.Name != c)).ToList();

            foreach (var c in missingCollections)
            {
                await _elasticClient.Collections.CreateCollection(c, CollectionType.Public);
            }

            // Reloaded after creation so that the new collections come back as entities with ids.
            var existingCollections = await _elasticClient.Collections.GetCollections();

            var filteredExistingCollections = existingCollections.Where(i => ctx.Collections.Contains(i.Name));

            // Complete the load by storing the collections in the context
            ctx.CollectionObjects = filteredExistingCollections.ToList();
        }

        private async Task Initialize(IWorkflowContext ctx)
        {
            ctx.OperationDescription = $@"Initialize app sync workflow for source app id = '{ctx.AppId}' and deploymentId = '{ctx.DeploymentId}'";

            // Every step after this one needs the client, which is keyed by the deployment id as a
            // string.
            _elasticClient = await _elasticClientFactory.CreateClient(ctx.DeploymentId.ToString());
        }

        private async Task InitializeStatusManager(IWorkflowContext ctx)
        {
            // The StatusId returned here is what Start, Finish and Fail later pass to the status
            // manager.
            ctx.StatusId = await _statusManager.Initialize(ctx.AppId, ctx.DeploymentId, ctx.AppName, ctx.DeploymentName);
        }

        private async Task Finish(IWorkflowContext ctx)
        {
            ctx.OperationDescription = "Finish app sync workflow";

            await _statusManager.Finish(ctx.StatusId);
        }

        private async Task FinishWithFailure(IWorkflowContext ctx, Exception ex)
        {
            var message = $@"Failure when '{ctx.OperationDescription}' no further processing possible. {ex.Message}";

            await _statusManager.Fail(ctx.StatusId, ctx.DeploymentId, message);
        }

        private async Task UploadAppToElastic(IWorkflowContext ctx, Stream appStream)
        {
            ctx.OperationDescription = "Download and send app to Elastic";

            EngineApp engineApp;

            // With chunked uploads on, the stream is first stored as a local file, sent through
            // TempContent and then loaded into the engine by file id; otherwise the stream goes
            // straight to the engine.
            if (_featureFlags.ChunkedUploads)
            {
                _logger.LogInformation("Downloading app with id {app_d} from QRS to disk", ctx.AppId);
                var fileInfo = await _fileStorageAdapter.StoreFileAsync(appStream);
                _logger.LogInformation("Uploading app with id {app_d} to Cloud", ctx.AppId);
                try
                {
                    await _elasticClient.TempContent.GetUploadParametersAsync(fileInfo, ctx);
                    await _elasticClient.TempContent.SendAppAsync(fileInfo, ctx);
                    // FileId is the text after the last "/" of ctx.Location; this class never
                    // assigns Location, and both TempContent calls receive ctx.
                    engineApp = await _elasticClient.Engine.UploadAppFromTcs(ctx.FileId);
                }
                finally
                {
                    // The local copy is removed whether the upload succeeded or threw.
                    _fileStorageAdapter.RemoveFile(fileInfo);
                }
            }
            else
            {
                _logger.LogInformation("Direct uploading app with id {app_d} to Engine", ctx.AppId);
                engineApp = await _elasticClient.Engine.UploadAppDirectly(appStream);
            }

            ctx.EngineApp = engineApp;
        }

        private async Task Start(IWorkflowContext ctx)
        {
            ctx.OperationDescription = $@"Start app sync workflow for source app id = '{ctx.AppId}' aka engine doc app id  = '{ctx.AppId}'";

            await _statusManager.Start(ctx.StatusId);
        }

        /// <summary>
        /// Removes the app only from collections that hold it but are not in CollectionObjects,
        /// matched by id. For example, if the app is in X and Y and the targets are Y and Z, only X
        /// is unpublished; Z is added later by Run's publishing loop.
        /// </summary>
        private async Task UnpublishAppFromCollections(IWorkflowContext ctx)
        {
            // Get all collections where the document is currently published
            var collectionsWhereAppIsPublished = await _elasticClient.Collections.GetCollectionsByAppId(ctx.EngineApp.Attributes.AppId);

            // Unpublish from collections where we do not wish to publish anymore
            var unpublishCollections = collectionsWhereAppIsPublished
                .Where(c => ctx.CollectionObjects.All(o => o.Id != c.Id)).ToList();

            _logger.LogInformation("Unpublishing app {id} from {count} collections", ctx.AppId, unpublishCollections.Count);
            foreach (var c in unpublishCollections)
            {
                _logger.LogDebug("Unpublishing Engine app {EngineAppId} from collection {name} with id {id}",
                    ctx.EngineApp.Attributes.AppId, c.Name, c.Id);

                await _elasticClient.Collections.DeleteAppFromCollection(c.Id, ctx.EngineApp.Attributes.AppId);
                _logger.LogDebug("Engine app {EngineAppId} was unpublished from collection {name} with id {id}",
                    ctx.EngineApp.Attributes.AppId, c.Name, c.Id);
            }
        }

        /// <summary>
        /// Publishes ctx.Item rather than the engine app to the collection; the engine app id
        /// appears only in the logs.
        /// </summary>
        private async Task PublishAppToElasticCollection(IWorkflowContext ctx, string collectionId, string collectionName)
        {
            _logger.LogDebug("Publishing Engine app {EngineAppId} to collection {name} with id {id} for item {addedItem_Id}",
                ctx.EngineApp.Attributes.AppId, collectionName, collectionId, ctx.Item.Id);

            await _elasticClient.Collections.AddCollectionItem(collectionId, ctx.Item);
            _logger.LogDebug("Engine app {EngineAppId} was successfully published to collection {name} with id {id} for item {addedItem_Id}",
                ctx.EngineApp.Attributes.AppId, collectionName, collectionId, ctx.Item.Id);
        }

        private async Task GetQrsAppExportTicket(IWorkflowContext ctx)
        {
            ctx.OperationDescription = $@"Get export ticket for app id = '{ctx.AppId}'";

            // The response is late-bound, so a missing or differently named downloadPath fails
            // only at run time, under this step's description.
            dynamic ticketResponse = await _qrsRestClient.GetExportTicket(ctx.AppId);

            ctx.DownloadPath = ticketResponse.downloadPath.ToString();
        }

        private async Task AddItem(IWorkflowContext ctx)
        {
            // Items are looked up by the engine app's id, not by the source AppId.
            var existingItems = await _elasticClient.Collections.GetItemsByAppId(ctx.EngineApp.Attributes.AppId);

            // Reuses the result when it already is an array, avoiding a second enumeration by Any
            // and Single.
            var elasticItemEntities = existingItems as ElasticItemEntity[] ?? existingItems.ToArray();
            if (!elasticItemEntities.Any())
            {
                _logger.LogDebug("Engine app {EngineAppId} was not found as item in collection service. Adding it.",
                    ctx.EngineApp.Attributes.AppId);

                // With no existing item a new one is created; otherwise the matching one is
                // updated. Either way the result becomes ctx.Item for publishing.
                ctx.Item = await _elasticClient.Collections.AddItem(new ItemRequestBody(ctx.EngineApp));
            }
            else
            {
                // Single requires exactly one item with this resource id and type "app"; none or
                // several throws, which Run turns into a failed status.
                var existingItem = elasticItemEntities.Single(i =>
                    i.ResourceId == ctx.EngineApp.Attributes.AppId
                    && i.ResourceType == ResourceType.App.ToString().ToLower());

                ctx.Item = await _elasticClient.Collections.UpdateItem(new ItemRequestBody(ctx.EngineApp), existingItem.Id);
            }

            _logger.LogDebug("Engine app {EngineAppId} was added to collection service with item id {id}'",
                ctx.EngineApp.Attributes.AppId, ctx.Item.Id);
        }
    }
}
