/*
 * Supplies session details through out parameters: the id, the user, and the nullable status,
 * start and stop times, duration and failure reason.
 */
using System;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging.Scope
{
    public interface ISessionInfoSupplier
    {
        void SupplySessionInfo(
            out Guid sessionId,
            out IUserInfo user, 
            out TaskExecutionStatus? status, 
            out DateTime? startTime, 
            out DateTime? stopTime,
            out double? duration,
            out string failureReason);
    }
}
