/*
 * Carries the state that one app sync run builds up step by step: the ids and names given at the
 * start, then the status id, collections, download path, uploaded engine app, item and upload
 * location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AppDistributionService.Elastic.Model;
using AppDistributionService.Workflow.Interfaces;

namespace AppDistributionService.Workflow
{
    public class SyncAppContext : IWorkflowContext
    {
        public Guid DeploymentId { get; set; }
        public Guid AppId { get; set; }
        public string AppName { get; set; }
        public string DeploymentName { get; set; }
        public string TargetAppId { get; set; }
        public string OperationDescription { get; set; }
        public Guid StatusId { get; set; }
        public EngineApp EngineApp { get; set; }
        public IList<string> Collections { get; set; }
        public IList<ElasticCollectionEntity> CollectionObjects { get; set; }
        public string DownloadPath { get; set; }
        public ElasticItemEntity Item { get; set; }
        public bool IsPublished { get; set; }
        /// <summary>
        /// Text after the last "/" of Location; for example "tmp/abc" gives "abc". With no "/" it
        /// is the whole string, and it is null when Location is null.
        /// </summary>
        public string FileId => Location?.Substring(Location.LastIndexOf("/", StringComparison.Ordinal) + 1);
        public string Location { get; set; }
        public long Offset { get; set; } = 0;

        /// <summary>
        /// Lists every public property, FileId included, as "Name - value" lines via reflection.
        /// </summary>
        public override string ToString()
        {
            return string.Join(
                "\n", GetType().GetProperties().Select(p => $"{p.Name} - {p.GetValue(this)}"));
        }
    }
}
