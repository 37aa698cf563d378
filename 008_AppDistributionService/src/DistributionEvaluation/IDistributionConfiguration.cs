/*
 * Holds the default collection name as a settable string.
 */
namespace AppDistributionService.DistributionEvaluation
{
    public interface IDistributionConfiguration
    {
        string DefaultCollectionName { get; set; }
    }
}
