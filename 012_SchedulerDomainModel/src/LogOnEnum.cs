/*
 * Log-on choice: the service user is zero and the current user is one.
 */
namespace Scheduler.Domain.Model
{
    public enum LogOnEnum
    {
        LOG_ON_SERVICE_USER = 0,
        LOG_ON_CURRENT_USER = 1
    }
}
