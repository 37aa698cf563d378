/*
 * Product kinds with explicit values: Platform 0, Enterprise 1, Standard 2.
 */
namespace Scheduler.Domain.Model
{
    public enum ProductEnum
    {
        Platform = 0,
        Enterprise = 1,
        Standard = 2
    }
}
