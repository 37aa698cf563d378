/*
 * Builds tasks that are already cancelled, so callers can return a cancelled result without
 * starting any work; the non-generic version uses a TaskCompletionSource<object>.
 */
using System.Threading.Tasks;

namespace Scheduler.Master.Util
{
    using Task = System.Threading.Tasks.Task;

    public static class TaskHelper
    {
        public static Task<T> Cancelled<T>()
        {
            var source = new TaskCompletionSource<T>();

            source.SetCanceled();

            return source.Task;
        }

        public static Task Cancelled()
        {
            var source = new TaskCompletionSource<object>();

            source.SetCanceled();

            return source.Task;
        }
    }
}
