/*
 * Runs an app reload through a reload provider created over an engine connection opened as the
 * reloading user. The provider's events are turned into task-context updates: queued and started
 * are reported as state changes, completed, failed and aborted end the task, and script-log
 * requests are archived through the repository. An abort lock and flag coordinate InternalAbort
 * with InternalExecute, so an abort either stops a provider that was already stored or prevents
 * the reload from starting. Every terminal path calls Dispose, which detaches the handlers and
 * releases the provider.
 */
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Domain.Model;
using Scheduler.EngineWrapper;
using Scheduler.EngineWrapper.EventArguments;
using Scheduler.Monitoring.Logging.Scope;
using System;
using System.Globalization;

namespace Scheduler.Slave.Tasks
{
    class ReloadTask : AbstractTask, IDisposable, IAppInfoSupplier
    {
        private readonly IEngineConnectionManager _engineConnectionManager;
        private readonly Func<IEngineConnectionHandle, ILogScope, IReloadProvider> _reloadProviderFactory;
        private readonly IRepositoryClient _repositoryClient;
        private readonly ILogScope _log;
        /// <summary>
        /// Guards _reloadAborted and the publication of _reloadProvider between the executing
        /// thread and InternalAbort.
        /// </summary>
        private readonly object _abortLock = new object();
        private IReloadProvider _reloadProvider;
        private bool _reloadAborted;
        private bool _isDisposed;

        private Domain.Model.ReloadTask DomainReloadTask => DomainTask as Domain.Model.ReloadTask;
        private IUserInfo ReloadingUser { get; }

        public void SupplyAppInfo(out Guid appId, out string appName)
        {
            // A task without an app yields Guid.Empty and "<unknown>" rather than throwing.
            appId = DomainReloadTask.App?.ID ?? Guid.Empty;
            appName = DomainReloadTask.App?.Name ?? "<unknown>";
        }

        /// <summary>
        /// The finalizer runs only the non-disposing path, so the managed provider is not touched
        /// from the finalizer thread.
        /// </summary>
        ~ReloadTask()
        {
            Dispose(false);
        }

        /// <summary>Initializes a new instance of the <see cref="ReloadTask" /> class.</summary>
        /// <param name="reloadTask">The reload task.</param>
        /// <param name="triggeringUser">The triggering user.</param>
        /// <param name="engineConnectionManager">The engine connection manager.</param>
        /// <param name="logScope">The parent log scope.</param>
        /// <param name="reloadProviderFactory">The reload provider factory.</param>
        /// <param name="repositoryClient">The repository client.</param>
        /// <param name="reloadingUser">The reloading user.</param>
        public ReloadTask(Domain.Model.ReloadTask reloadTask, IUserInfo triggeringUser,
            IEngineConnectionManager engineConnectionManager, ILogScope logScope,
            Func<IEngineConnectionHandle, ILogScope, IReloadProvider> reloadProviderFactory, 
            IRepositoryClient repositoryClient, IUserInfo reloadingUser)
            : base(triggeringUser, reloadTask, reloadTask.Operational)
        {
            _engineConnectionManager = engineConnectionManager;
            _reloadProviderFactory = reloadProviderFactory;
            _repositoryClient = repositoryClient;
            ReloadingUser = reloadingUser;
            _log = logScope.SubScope(GetType(), null, this, this);
        }

        /// <summary>Das Ausführen des Tasks implementieren.</summary>
        protected override void InternalExecute()
        {
            try
            {
                _log.System.Info("Entering execute of reload request");

                // The connection is opened as ReloadingUser, which TaskFactory sets to either the
                // scheduler user or the app owner.
                var engineConnectionHandle = _engineConnectionManager.GetConnectionHandle(ReloadingUser, "ReloadTask");

                _log.System.Info(
                    $"Engine connection requested for reloadprovider. EngineConnectionHandle: {engineConnectionHandle}");
                var reloadProvider = _reloadProviderFactory.Invoke(engineConnectionHandle, _log);

                // Handlers are attached before the provider is stored or started, so no event
                // raised by Start is missed, and Dispose later detaches this same set.
                reloadProvider.ReloadCompleted += OnReloadCompleted;
                reloadProvider.ReloadFailed += OnReloadFailed;
                reloadProvider.ReloadStarted += OnReloadStarted;
                reloadProvider.ReloadQueued += OnReloadQueued;
                reloadProvider.ReloadAborted += OnReloadAborted;
                reloadProvider.ScriptLogArchiveRequest += OnScriptLogArchiveRequest;

                var abortBeforeStart = false;
                // Pairs with the lock in InternalAbort: either the abort sees the stored provider
                // and calls Abort on it, or this code sees the flag and never starts the reload.
                lock (_abortLock)
                {
                    if (_reloadAborted)
                    {
                        abortBeforeStart = true;
                    }
                    else
                    {
                        _reloadProvider = reloadProvider;
                    }
                }

                if (abortBeforeStart)
                {
                    // The provider is released here because it was never stored in
                    // _reloadProvider, so Dispose would not release it. The finally block reports
                    // Aborted, and that handler also disposes, even if Release throws.
                    try
                    {
                        reloadProvider.Release();
                        return;
                    }
                    finally
                    {
                        OnReloadAborted(this, new EventArgs());
                    }
                }

                _log.System.Info("Requesting reload");
                _reloadProvider.Start(DomainReloadTask.App);
            }
            catch (Exception e)
            {
                _log.System.Error("Task failed to reload", e);
                ReloadFailed(e);
            }
            _log.System.Info("Exiting execute of reload request");
        }

        /// <summary>
        ///     Override this to implement aborting of a executing task.
        /// </summary>
        protected override void InternalAbort()
        {
            bool reloadProviderWasCreated;

            // The flag is set only once, so a second abort returns here without calling Abort on
            // the provider again.
            lock (_abortLock)
            {
                if (_reloadAborted)
                    return;

                _reloadAborted = true;
                reloadProviderWasCreated = _reloadProvider != null;
            }

            // Abort is called outside the lock; a failure is only logged and does not change the
            // task's state.
            if (reloadProviderWasCreated)
            {
                try
                {
                    _reloadProvider.Abort();
                }
                catch (Exception e)
                {
                    _log.System.Error("Failed to abort reload", e);
                }
            }
        }

        private void ReloadFailed(Exception exception)
        {
            // The finally block disposes even if reporting the failure throws, so the provider is
            // still released.
            try
            {
                Context.OnTaskFailed(exception);
            }
            finally
            {
                Dispose();
            }
        }

        private void OnReloadAborted(object sender, EventArgs e)
        {
            _log.System.Error("Reload aborted on slave");

            try
            {
                Context.OnTaskStateChange(Id, Context.ExecutionId, TaskExecutionStatus.Aborted, String.Empty);
            }
            finally
            {
                Dispose();
            }
        }

        private void OnReloadFailed(object sender, ReloadFailedEventArgs e)
        {
            // An empty code gives "Message from ReloadProvider: msg"; code "E1" gives "From
            // ReloadProvider. ErrorCode E1 and message: msg".
            var errorDescription = string.IsNullOrEmpty(e.Code)
                ? string.Format(CultureInfo.InvariantCulture, "Message from ReloadProvider: {0}",
                    e.Message)
                : string.Format(CultureInfo.InvariantCulture,
                    "From ReloadProvider. ErrorCode {0} and message: {1}", e.Code, e.Message);
            _log.System.Error(errorDescription);
            ReloadFailed(new TaskFailedException(errorDescription));
        }

        private void OnReloadCompleted(object sender, EventArgs e)
        {
            _log.System.Info("Reload complete");
            try
            {
                Context.OnTaskSucceeded();
            }
            finally
            {
               Dispose();
            }
        }

        /// <summary>
        /// Queued and started are intermediate states, so unlike the terminal handlers these do not
        /// dispose.
        /// </summary>
        private void OnReloadStarted(object sender, EventArgs e)
        {
            Context.OnTaskStateChange(Id, Context.ExecutionId, TaskExecutionStatus.Started, String.Empty);
        }

        private void OnReloadQueued(object sender, EventArgs e)
        {
            Context.OnTaskStateChange(Id, Context.ExecutionId, TaskExecutionStatus.Queued, String.Empty);
        }

        private void OnScriptLogArchiveRequest(object sender, string scriptLogFilename)
        {
            // Blocks the provider's event thread until the repository answers.
            var archivedScriptLog = _repositoryClient.PostArchiveScriptLog(scriptLogFilename).Result;

            // An empty Guid is treated as no file reference: the master is told through a postback
            // message and a warning is logged, but the task is not failed.
            if (archivedScriptLog.Id == default(Guid))
            {
                var errorDescription = string.Format(CultureInfo.InvariantCulture, "No filereference returned from Repository for file: {0}. Unable to send filereference from slave-node to master", scriptLogFilename);
                Context.OnPostbackMessage(errorDescription);
                _log.System.Warn(errorDescription);
            }
            else
            {
                Context.OnScriptLogArchived(archivedScriptLog);
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Terminal events, ReloadFailed and the abort path can each reach Dispose, so the flag
        /// makes later calls do nothing. The finalizer path does nothing here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
            {
                if (_reloadProvider != null)
                {
                    // Handlers are detached before Release, so events the provider raises
                    // afterwards do not reach this disposed task.
                    _reloadProvider.ReloadCompleted -= OnReloadCompleted;
                    _reloadProvider.ReloadFailed -= OnReloadFailed;
                    _reloadProvider.ReloadStarted -= OnReloadStarted;
                    _reloadProvider.ReloadQueued -= OnReloadQueued;
                    _reloadProvider.ReloadAborted -= OnReloadAborted;
                    _reloadProvider.ScriptLogArchiveRequest -= OnScriptLogArchiveRequest;

                    _reloadProvider.Release();
                }

                _isDisposed = true;
            }
        }
    }
}
