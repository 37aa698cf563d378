namespace Scheduler.Domain.Model
{
    public enum LogVerbosityLicenseEnum
    {
        //The order is important. The smaller no should mean less logging.
        Info = 0,
        /// <summary>
        /// Only two levels; Info at 0 logs the least.
        /// </summary>
        Debug = 1
    }
}
