/*
 * Lists availability states; NotApplicable is zero, so an unset value reads as NotApplicable.
 */
namespace Scheduler.Domain.Model
{
    public enum AppAvailabilityStatus
    {
        NotApplicable = 0,
        Available = 1,
        NoActiveRoute = 2,
        NoConfiguredRoute = 3,
        NotSynced = 4,
        NotMigrated = 5
    }
}
