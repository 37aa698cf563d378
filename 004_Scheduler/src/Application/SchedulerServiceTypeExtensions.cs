using Scheduler.Domain.Model;

namespace Scheduler.Application
{

    /// <summary>
    /// Provides convenience methods for <see cref="SchedulerServiceTypeEnum" />.
    /// </summary>
    public static class SchedulerServiceTypeExtensions
    {
        /// <summary>
        /// Indicates whether the <see cref="SchedulerServiceTypeEnum"/> is either of Master or MasterAndSlave.
        /// </summary>
        public static bool IsMaster(this SchedulerServiceTypeEnum? self) => self == SchedulerServiceTypeEnum.Master || self == SchedulerServiceTypeEnum.MasterAndSlave;

        /// <summary>
        /// Indicates whether the <see cref="SchedulerServiceTypeEnum"/> is either of Slave or MasterAndSlave.
        /// </summary>
        public static bool IsSlave(this SchedulerServiceTypeEnum? self) => self == SchedulerServiceTypeEnum.Slave || self == SchedulerServiceTypeEnum.MasterAndSlave;
    }
}
