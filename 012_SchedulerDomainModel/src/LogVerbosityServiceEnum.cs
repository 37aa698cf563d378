namespace Scheduler.Domain.Model
{
    /// <summary>
    /// Same ordering rule as the audit enum, ending in Info and Debug.
    /// </summary>
    public enum LogVerbosityServiceEnum
    {
        //The order is important. The smaller no should mean less logging.
        Off = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Debug = 5
    }
}
