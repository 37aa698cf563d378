/*
 * Supplies the current time, blocking and task-based waits, and a cancellable call of an action at
 * a given time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public interface IClock
    {
        DateTime Now { get; }

        bool CallAt(DateTime callTime, CancellationToken cancellationToken, Action action);

        void WaitFor(TimeSpan duration);

        Task DelayTask(TimeSpan duration, CancellationToken token);
    }
}
