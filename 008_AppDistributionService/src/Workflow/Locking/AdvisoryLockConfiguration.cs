/*
 * Groups the Postgres connection settings and a connection string for the advisory lock; both are
 * required.
 */
using System.ComponentModel.DataAnnotations;
using Garvovex.ServiceUtils.Configuration;

namespace AppDistributionService.Workflow.Locking
{
    public class AdvisoryLockConfiguration
    {
        [Required]
        public PostgresConfiguration Postgres { get; set; }

        [Required]
        public string ConnectionString { get; set; }
    }
}
