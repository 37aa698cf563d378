/*
 * One execution's id and user, also usable as a log-scope session-info supplier.
 */
using System;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Slave.Execution
{
    internal interface IExecutionSession : ISessionInfoSupplier
    {
        Guid Id { get; }

        IUserInfo User { get; }
    }
}
