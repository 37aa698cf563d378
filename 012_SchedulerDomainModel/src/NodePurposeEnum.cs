/*
 * Node purpose: production 0, development 1, or both together 2.
 */
namespace Scheduler.Domain.Model
{
    public enum NodePurposeEnum
    {
        Production = 0,
        Development = 1,
        ProductionAndDevelopment = 2
    }
}
