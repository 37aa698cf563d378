/*
 * Lists abort reasons, with Undefined as zero, the value of an unset field.
 */
namespace Scheduler.Domain.Model
{
    public enum AbortReasonEnum
    {
        Undefined = 0,
        Manual = 1,
        Timeout = 2,
        DeletedTask = 3,
        Inactive = 4,
        ApplicationStop = 5
    }

}
