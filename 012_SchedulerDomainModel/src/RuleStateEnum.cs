/*
 * Rule states with implicit values: Undefined 0, TaskSuccessful 1, TaskFail 2.
 */
namespace Scheduler.Domain.Model
{
    public enum RuleStateEnum
    {
        Undefined,
        TaskSuccessful,
        TaskFail
    }
}
