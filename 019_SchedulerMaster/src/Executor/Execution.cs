/*
 * Tracks one run of a task on a node: it starts and stops the run through the node, arms the
 * execution and abort timeouts, and forwards node events for the current execution id to the
 * controller. The execution id and the running flag are shared state, read and written under
 * _statusLock so that callbacks and Start/Abort always see a consistent pair. An instance built
 * with a non-empty id counts as already running, as for a resumed execution. Release runs the
 * release action and frees both timeouts.
 */
using System;
using System.Threading.Tasks;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Master.Executor
{
    using Task = System.Threading.Tasks.Task;
    public class Execution : IExecution, IExecutionEventHandler
    {
        private readonly ILogScope _log;
        private readonly Guid _taskId;
        private readonly IExecutor _executor;
        private readonly IExecutionController _controller;
        private readonly Util.ITimeout _executionTimeout;
        private readonly Util.ITimeout _abortTimeout;
        /// <summary>
        /// Injected callback that Release runs before it frees the timeouts.
        /// </summary>
        private readonly Action _release;

        private readonly object _statusLock = new object();

        private Guid _executionId;
        private bool _running;

        public Execution(ILogScope logScope, Guid taskId, IExecutor executor, IExecutionController controller,
            Util.ITimeout executionTimeout, Util.ITimeout abortTimeout, Action release,
            Guid executionId)
        {
            _log = logScope.SubScope(GetType());

            _taskId = taskId;
            _executor = executor;
            _controller = controller;
            _executionTimeout = executionTimeout;
            _abortTimeout = abortTimeout;
            _release = release;

            _executionId = executionId;
            // A non-empty id means the node already runs this execution, so it starts as running
            // without a Start call; Guid.Empty starts idle.
            _running = _executionId != Guid.Empty;
        }

        public Guid Id
        {
            get
            {
                lock (_statusLock)
                {
                    return _executionId;
                }
            }
        }

        public IExecutor Executor => _executor;

        public bool IsRunning
        {
            get
            {
                lock (_statusLock)
                {
                    return _running;
                }
            }

            private set
            {
                lock (_statusLock)
                {
                    _running = value;
                }
            }
        }
        
        /// <summary>
        /// Delegates to the execution timeout to compute when a run begun at startTime would time
        /// out.
        /// </summary>
        public DateTime TimeoutTime(DateTime startTime)
        {
            return _executionTimeout.TimeoutTime(startTime);
        }

        public async Task Start(DateTime startTime, Guid sessionId, IUserInfo userInfo)
        {
            // The check and the marking happen together under the lock, so only one concurrent
            // Start call can pass it.
            // Running is marked before the remote call so state events for sessionId are accepted
            // while the start is in flight. The id and the flag are rolled back if the call fails.
            lock (_statusLock)
            {
                if (_running) return;
                _executionId = sessionId;
                _running = true;
            }

            try
            {
                await _executor.Node.StartTask(_taskId, sessionId, userInfo);
            }
            catch (Exception ex)
            {
                lock (_statusLock)
                {
                    _executionId = Guid.Empty;
                    _running = false;
                }
                throw new ExecutionException("Could not start execution at node.", ex);
            }

            // The timeout is armed only after the node accepted the start, so a failed start
            // leaves no timer running; when it fires, the controller's ExecutionTimeout receives
            // this instance.
            _executionTimeout.Start(startTime, () => _controller.ExecutionTimeout(this));
        }

        public void Resume(DateTime resumeTime, DateTime abortTime)
        {
            // Passes the span abortTime − resumeTime as the third argument; e.g. resume at 10:00
            // with abort at 10:30 gives 30 minutes. The running state comes from the constructor's
            // id, not from this call.
            _executionTimeout.Start(resumeTime, () => _controller.ExecutionTimeout(this), abortTime - resumeTime);
        }

        public async Task Abort(DateTime abortTime, Guid sessionId, IUserInfo userInfo)
        {
            // Without a running execution there is nothing to stop, so the call does nothing.
            if (!IsRunning) return;

            // The execution timeout is stopped before the remote stop so it cannot report a
            // timeout for a run being aborted. If the node call fails, the exception is wrapped
            // and IsRunning stays true.
            _executionTimeout.Stop();
            try
            {
                await _executor.Node.StopTask(_taskId, sessionId, userInfo);
            }
            catch (Exception ex)
            {
                throw new ExecutionException("Could not stop execution at node.", ex);
            }

            IsRunning = false;

            // After the node accepted the stop, the abort timeout is armed from abortTime and
            // reports ExecutionAbortTimeout to the controller if it elapses.
            _abortTimeout.Start(abortTime, () => _controller.ExecutionAbortTimeout(this));
        }

        public void Release()
        {
            _release.Invoke();
            _executionTimeout.Release();
            _abortTimeout.Release();
        }

        public void ExecutionStateChanged(Guid executionId, TaskExecutionStatus status, string message)
        {
            // Events are matched against the current id. Events for any other id, including those
            // from a start that was rolled back, are only logged. The two handlers below follow
            // the same rule.
            if (executionId == Id)
            {
                _controller.ExecutionStateChanged(this, status, message);
            }
            else
            {
                _log.System.Info("Received execution state change for unknown execution {0}: {1}", executionId, status);
            }
        }

        public void ExecutionMessageReceived(Guid executionId, string message)
        {
            if (executionId == Id)
            {
                _controller.ExecutionMessageReceived(this, message);
            }
            else
            {
                _log.System.Info("Received execution message for unknown execution {0}: {1}", executionId, message);
            }
        }

        public void ExecutionScriptLogArchived(Guid executionId, ArchivedScriptLog archivedScriptLog)
        {
            if (executionId == Id)
            {
                _controller.ExecutionScriptLogArchived(this, archivedScriptLog);
            }
            else
            {
                _log.System.Info("Received execution script log reference for unknown execution {0}: {1}", executionId, archivedScriptLog.Id);
            }
        }
    }
}
