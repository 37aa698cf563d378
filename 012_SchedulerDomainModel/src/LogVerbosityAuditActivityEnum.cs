namespace Scheduler.Domain.Model
{
    /// <summary>
    /// Callers may compare levels numerically, so new levels must keep ascending order.
    /// </summary>
    public enum LogVerbosityAuditActivityEnum
    {
        //The order is important. The smaller no should mean less logging.
        Off = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Basic = 4,
        Extended = 5
    }
}
