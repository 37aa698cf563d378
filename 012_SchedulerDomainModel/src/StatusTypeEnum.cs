/*
 * Status kinds with explicit values: Migration is zero and Import is one.
 */
namespace Scheduler.Domain.Model
{
    public enum StatusTypeEnum
    {
        Migration = 0,
        Import = 1
    }
}
