/*
 * Helpers for starting work on the default thread pool and for reading task results. Run marks the
 * work as long-running and RunShort does not. Both deny child attachment and hide the scheduler,
 * so work started inside them sees the default scheduler. The Result helpers block the caller and
 * turn failures into a default value, a given value or an unwrapped exception. The remaining
 * helpers build finished tasks or check for cancellation.
 */
#define CODE_ANALYSIS
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    using System.Diagnostics.CodeAnalysis;

    public static class TaskUtil
    {
        /// <summary>
        /// The body is empty, so calling this on a task lets the caller drop the task without
        /// awaiting it. Exceptions the task throws are not observed here.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1801", Justification = "Not using the task parameter is part of the plan.")]
        public static void Separate(this Task task)
        {
        }

        public static Task Run(Action action)
        {
            var task = Task.Factory.StartNew(action,
                CancellationToken.None,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach | TaskCreationOptions.HideScheduler,
                TaskScheduler.Default);
            task.ConfigureAwait(false);
            return task;
        }

        public static Task<T> Run<T>(Func<Task<T>> action)
        {
            // StartNew with an async delegate returns a task of a task. Unwrap gives a task that
            // completes when the inner async work completes, not when that work first yields.
            var task = Task.Factory.StartNew(action,
                CancellationToken.None,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach | TaskCreationOptions.HideScheduler,
                TaskScheduler.Default).Unwrap();
            task.ConfigureAwait(false);
            return task;
        }

        public static Task RunShort(Action action)
        {
            var task = Task.Factory.StartNew(action,
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach | TaskCreationOptions.HideScheduler,
                TaskScheduler.Default);
            task.ConfigureAwait(false);
            return task;
        }

        public static Task<T> RunShort<T>(Func<T> action)
        {
            var task = Task.Factory.StartNew(action,
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach | TaskCreationOptions.HideScheduler,
                TaskScheduler.Default);
            task.ConfigureAwait(false);
            return task;
        }

        public static Task<T> RunShort<T>(Func<Task<T>> action)
        {
            var task = Task.Factory.StartNew(action,
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach | TaskCreationOptions.HideScheduler,
                TaskScheduler.Default).Unwrap();
            task.ConfigureAwait(false);
            return task;
        }

        public static T ResultOrDefault<T>(this Task<T> self)
        {
            try
            {
                // Result blocks until the task ends. Any failure or cancellation surfaces as an
                // exception, and the method then returns default(T), such as 0 or null.
                return self.Result;
            }
            catch(Exception)
            {
                return default(T);
            }
        }

        public static T ResultOr<T>(this Task<T> self, T defaultValue)
        {
            try
            {
                return self.Result;
            }
            catch(Exception)
            {
                return defaultValue;
            }
        }

        public static T Result<T>(this Task<T> self, TimeSpan timeout, CancellationToken? cancellationToken = null)
        {
            try
            {
                // The timeout is cut to whole milliseconds, so 2.5 seconds waits 2500 ms and a -1
                // ms span waits without limit. A cancelled token makes Wait throw
                // OperationCanceledException, which the catch below does not handle.
                if(self.Wait((int)timeout.TotalMilliseconds, cancellationToken ?? CancellationToken.None))
                {
                    return self.Result;
                }
            }
            catch(AggregateException ae)
            {
                // Rethrows the first inner exception after flattening nested AggregateExceptions,
                // so callers see the task's own error type.
                throw ae.Flatten().InnerException;
            }
            // Reached only when the wait timed out. A cancellation requested by then is reported
            // as TaskCanceledException; otherwise the method throws TimeoutException.
            CancelIfRequested(cancellationToken);
            throw new TimeoutException("Method timed out");
        }

        public static Task CancelledTask()
        {
            var task = new TaskCompletionSource<object>();
            task.SetCanceled();
            return task.Task;
        }

        public static Task SuccessfulTask()
        {
            return Task.FromResult((object) null);
        }

        public static Task AwaitIfNotNull(this Task self)
        {
            // Lets callers await a task that may be null, by turning null into an already
            // completed task.
            return self ?? SuccessfulTask();
        }

        public static void CancelIfRequested(CancellationToken? cancellation, string message = null)
        {
            if(cancellation?.IsCancellationRequested ?? false)
                throw new TaskCanceledException(message ?? "Task cancelled, requested.");

        }
    }
}
