/*
 * Scheduler service type: Master 0, Slave 1, and both roles combined 2.
 */
namespace Scheduler.Domain.Model
{
    public enum SchedulerServiceTypeEnum
    {
        Master = 0,
        Slave = 1,
        MasterAndSlave = 2
    }
}
