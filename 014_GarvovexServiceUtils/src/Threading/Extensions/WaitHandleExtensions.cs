using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Threading.Extensions
{
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// Completes with true when the handle is signalled, false when the timeout passes first;
        /// no thread is blocked meanwhile.
        /// </summary>
        public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = ThreadPool.RegisterWaitForSingleObject(handle,
                (state, timedOut) => tcs.TrySetResult(!timedOut), null, timeout, true);
            tcs.Task.ContinueWith(_ => registration.Unregister(null), TaskScheduler.Default);
            return tcs.Task;
        }
    }
}
