/*
 * Production IClock backed by UTC system time, Thread.Sleep and Task.Delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public class Clock : IClock
    {
        public DateTime Now
        {
            get
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns false and schedules nothing when the call time is not in the future; otherwise
        /// starts a background delay and then runs the action, unless the token is cancelled first,
        /// which makes the delay throw so the action is skipped.
        /// </summary>
        public bool CallAt(DateTime callTime, CancellationToken cancellationToken, Action action)
        {
            var now = Now;
            if (now >= callTime)
            {
                return false;
            }
            var timeoutTime = callTime - now;
            TaskUtil.RunShort(async () =>
            {
                await Task.Delay(timeoutTime, cancellationToken);
                action();
            });
            return true;
        }

        public void WaitFor(TimeSpan duration)
        {
            Thread.Sleep(duration);
        }

        public Task DelayTask(TimeSpan duration, CancellationToken token)
        {
            return Task.Delay(duration, token);
        }
    }
}
