/*
 * Schedule repeat options, stored as explicit values from zero (once) to four (monthly).
 */
namespace Scheduler.Domain.Model
{
    public enum IncrementOptionEnum
    {
        once = 0,
        hourly = 1,
        daily = 2,
        weekly = 3,
        monthly = 4
    }
}
