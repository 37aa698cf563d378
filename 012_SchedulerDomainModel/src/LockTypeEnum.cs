/*
 * Lock kinds; Failover, with value zero, is the only member.
 */
namespace Scheduler.Domain.Model
{
    public enum LockTypeEnum
    {
        Failover = 0
    }
}
