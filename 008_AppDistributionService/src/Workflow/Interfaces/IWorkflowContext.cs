/*
 * Carries the data a workflow run reads and writes: deployment and app identity, the status id,
 * the engine app, collection names and objects, download path, item and publish flag.
 */
using AppDistributionService.Elastic.Model;
using Microsoft.Extensions.FileProviders;
using System;
using System.Collections.Generic;

namespace AppDistributionService.Workflow.Interfaces
{
    /// <summary>
    ///     The context passed to a workflow run.
    /// </summary>
    public interface IWorkflowContext
    {
        Guid DeploymentId { get; set; }
        Guid AppId { get; set; }
        string OperationDescription { get; set; }
        Guid StatusId { get; set; }
        string AppName { get; set; }
        string DeploymentName { get; set; }
        string TargetAppId { get; set; }
        EngineApp EngineApp { get; set; }
        IList<string> Collections { get; set; }
        IList<ElasticCollectionEntity> CollectionObjects { get; set; }
        string DownloadPath { get; set; }
        ElasticItemEntity Item { get; set; }
        bool IsPublished { get; set; }

        /// <summary>
        /// FileId is the only read-only member; every other member has a setter.
        /// </summary>
        string FileId { get; }
        string Location { get; set; }
        long Offset { get; set; }
    }
}
