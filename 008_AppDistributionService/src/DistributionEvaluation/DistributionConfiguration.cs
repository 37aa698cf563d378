/*
 * Holds one settable default collection name, exposed through IDistributionConfiguration.
 */
using Garvovex.ServiceUtils.Configuration;

namespace AppDistributionService.DistributionEvaluation
{
    public class DistributionConfiguration : IDistributionConfiguration
    {
        public string DefaultCollectionName { get; set; }
    }
}
