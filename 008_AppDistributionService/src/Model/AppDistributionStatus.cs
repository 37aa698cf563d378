/*
 * Describes the persisted record of one source app's distribution to one deployment, with its
 * status, last sync time and any error text. Marten calls ConfigureMarten to add a GIN index over
 * the stored JSON. An extension method turns status values into their names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Marten.Schema;

namespace AppDistributionService.Model
{
    public class AppDistributionStatus : PersistentModel
    {
        [Required]
        public Guid SourceAppId { get; set; }

        [Required]
        public Guid DeploymentId { get; set; }

        public string SourceAppName { get; set; }

        public string DeploymentName { get; set; }

        public DateTime LastSyncDate { get; set; }

        public DistributionStatus DistributionStatus { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The GIN index covers the whole JSON document, so containment queries on any property can
        /// use it.
        /// </summary>
        public static void ConfigureMarten(DocumentMapping<AppDistributionStatus> mapping)
        {
            mapping.AddGinIndexToData();
        }
    }

    public static class DistributionStatusExtensions
    {
        private static readonly Dictionary<DistributionStatus, string> _map = new Dictionary<DistributionStatus, string>
        {
            {DistributionStatus.Queued, "Queued"},
            {DistributionStatus.InProgress, "InProgress"},
            {DistributionStatus.Success, "Success"},
            {DistributionStatus.Failure, "Failure"},
            {DistributionStatus.Deleting, "Deleting"}
        };

        /// <summary>
        /// Throws KeyNotFoundException for any value not in the map, such as an integer cast to
        /// DistributionStatus.
        /// </summary>
        public static string AsString(this DistributionStatus status)
        {
            return _map[status];
        }
    }
}
