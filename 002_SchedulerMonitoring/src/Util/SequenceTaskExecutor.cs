/*
 * Runs asynchronous jobs one after another in submission order. Each Execute call links its job to
 * the previous submission's task and starts it on the thread pool. There the job first waits for
 * that predecessor, ignoring its outcome, and then runs. After Stop, later submissions come back
 * cancelled unless they pass unconditional, and Count reports how many accepted jobs have not
 * finished.
 */
using System;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public class SequenceTaskExecutor
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Holds only the most recent submission's task. Each job waits on its direct predecessor,
        /// which in turn waits on its own, and that forms the chain.
        /// </summary>
        private readonly WeakReference<Task> _previousTaskRef = new WeakReference<Task>(null);
        private bool _stopped = false;
        private int _count = 0;

        public int Count
        {
            get
            {
                lock(_lock)
                {
                    return _count;
                }
            }
        }

        public void Stop()
        {
            lock(_lock)
            {
                _stopped = true;
            }
        }

        public Task Execute(Func<Task> taskFactory, bool unconditional = false)
        {
            // Wraps the untyped job as one that returns null, so both overloads share the same
            // chaining code.
            return Execute((async () =>
            {
                await taskFactory();
                return default(object);
            }), unconditional);
        }

        public Task<T> Execute<T>(Func<Task<T>> taskFactory, bool unconditional = false)
        {
            var thisTaskSource = new TaskCompletionSource<T>();
            try
            {
                Task previousTask = null;
                lock(_lock)
                {
                    if(_stopped && !unconditional)
                    {
                        thisTaskSource.SetCanceled();
                    }
                    else
                    {
                        // Reading the predecessor and storing this task happen under one lock. Two
                        // concurrent calls therefore cannot both chain onto the same predecessor.
                        _count++;
                        _previousTaskRef.TryGetTarget(out previousTask);
                        _previousTaskRef.SetTarget(thisTaskSource.Task);
                    }
                }
                // A cancelled submission is already complete, so it is never scheduled and never
                // changes Count.
                if(!thisTaskSource.Task.IsCompleted)
                {
                    TaskUtil.RunShort(() =>
                    {
                        ExecuteTask(previousTask, taskFactory, thisTaskSource).Separate();
                    });
                }
            }
            catch(Exception e)
            {
                thisTaskSource.SetException(e);
                throw;
            }
            return thisTaskSource.Task;
        }


        private async Task ExecuteTask<T>(Task previousTask, Func<Task<T>> taskFactory,
            TaskCompletionSource<T> thisTaskSource)
        {
            try
            {
                if(previousTask != null)
                {
                    try
                    {
                        // A failure or cancellation in the predecessor is swallowed here. It shows
                        // only on that job's own task, not on the jobs queued behind it.
                        await previousTask;
                    }
                    catch(Exception)
                    {
                        // ignored
                    }
                }
                var result = await taskFactory();
                thisTaskSource.SetResult(result);
            }
            catch(TaskCanceledException)
            {
                thisTaskSource.SetCanceled();
            }
            catch(OperationCanceledException)
            {
                thisTaskSource.SetCanceled();
            }
            catch(Exception e)
            {
                thisTaskSource.SetException(e);
            }
            finally
            {
                lock(_lock)
                {
                    // Balances the increment in Execute whatever the job's outcome.
                    _count--;
                }
            }
        }
    }
}
