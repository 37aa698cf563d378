/*
 * Immutable session that holds an execution id and the user who started it. As a session-info
 * supplier for log scopes, it fills in only the id and user and leaves status, start and stop
 * times, duration and failure reason null.
 */
using System;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Slave.Execution
{
    internal class ExecutionSession : IExecutionSession
    {
        public ExecutionSession(Guid id, IUserInfo user)
        {
            Id = id;
            User = user;
        }

        public Guid Id { get; }
        public IUserInfo User { get; }

        public void SupplySessionInfo(out Guid sessionId, out IUserInfo user, out TaskExecutionStatus? status, out DateTime? startTime, out DateTime? stopTime, out double? duration, out string failureReason)
        {
            sessionId = Id;
            user = User;
            status = null;
            startTime = null;
            stopTime = null;
            duration = null;
            failureReason = null;
        }
    }
}
