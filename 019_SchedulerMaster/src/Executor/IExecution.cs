/*
 * Contract for one task execution on an executor. It can be started or aborted with a session ID
 * and user, resumed with an abort deadline, and released. It also computes its timeout time from a
 * start time.
 */
using System;
using Scheduler.Domain.Model;
using System.Threading.Tasks;

namespace Scheduler.Master.Executor
{
    using Task = System.Threading.Tasks.Task;
    public interface IExecution
    {
        Guid Id { get; }
        IExecutor Executor { get; }
        bool IsRunning { get; }

        DateTime TimeoutTime(DateTime startTime);

        Task Start(DateTime startTime, Guid sessionId, IUserInfo userInfo);
        void Resume(DateTime resumeTime, DateTime abortTime);
        Task Abort(DateTime abortTime, Guid sessionId, IUserInfo userInfo);
        void Release();
    }
}
