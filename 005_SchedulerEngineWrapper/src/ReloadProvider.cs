/*
 * Runs one reload of an app on an engine connection and reports the outcome both through events
 * and through the Task returned by Start. Start requests a connection; each connection update then
 * either fails the run, raises ReloadQueued, or, once the connection is active, starts an
 * asynchronous open, clear, reload and save chain. A shared state moves from Waiting through
 * Reloading or Aborting to Succeeded or Failed, then to Finishing and Finished. Abort, the chain
 * and its final step read this state to pick FinishSuccess, FinishFailed or FinishAborted. Each
 * finish path releases the connection, completes the task and raises one event.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.ExtendedFramework.Tasks;
using Scheduler.Domain.Model;
using Scheduler.EngineWrapper.EventArguments;
using Scheduler.EngineWrapper.Exceptions;
using Scheduler.EngineWrapper.Model;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.EngineWrapper
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Class is released by ReloadTask, making disposable creates Autofac trouble.")]
    public class ReloadProvider : IReloadProvider
    {
        public event EventHandler<EventArgs> ReloadCompleted;
        public event EventHandler<ReloadFailedEventArgs> ReloadFailed;
        public event EventHandler<EventArgs> ReloadStarted;
        public event EventHandler<EventArgs> ReloadQueued;
        public event EventHandler<EventArgs> ReloadAborted;
        public event EventHandler<string> ScriptLogArchiveRequest;

        /// <summary>
        /// Backs the Task returned by Start; the Finish methods complete it with a result, an
        /// exception or cancellation, and Release cancels it if it is still pending.
        /// </summary>
        private readonly TaskCompletionSource<object> _completionSource = new TaskCompletionSource<object>();
        /// <summary>
        /// Shared by the reload chain, Abort and connection updates, and its Lock also guards
        /// _connectionReleased; transitions are gated by AdvanceFrom checks on the expected current
        /// state.
        /// </summary>
        private readonly State<ReloadState> _state = new State<ReloadState>(ReloadState.Waiting);

        private readonly IEngineConnectionHandle _engineConnection;
        private readonly ILogScope _log;

        private App _app;

        private readonly CancellationTokenSource _reloadCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Starts at one, so the single Signal from StopForcedAbort sets it; this tells the delayed
        /// check in Abort that the sequence has already cleaned up and no forced release is needed.
        /// </summary>
        private readonly CountdownEvent _abortHandled = new CountdownEvent(1);

        private bool _connectionReleased;
        private bool _released;

        public ReloadProvider(IEngineConnectionHandle engineConnection, ILogScope logScope)
        {
            _engineConnection = engineConnection;
            _log = logScope.SubScope(GetType());
        }

        public Task Start(App app)
        {
            if (app == null)
            {
                throw new NullReferenceException("App must be set to start reload sequence");
            }

            _app = app;
            // Subscribing before RequestConnection means that an update raised while the request
            // is being made is still handled.
            _engineConnection.EngineConnectionUpdate += HandleEngineConnectionUpdate;
            _engineConnection.RequestConnection();
            // The task completes only through a Finish method or Release, not when this method
            // returns.
            return _completionSource.Task;
        }

        private void HandleEngineConnectionUpdate(object sender,
            EngineConnectionEventArgs e)
        {
            switch (e.Status)
            {
                case EngineConnectionInfoStatus.TimedOut:
                    FinishFailed("Task failed due to timeout getting engine connection");
                    break;

                case EngineConnectionInfoStatus.FailedOpeningEngineConnection:
                    FinishFailed("Task failed due to error when opening engine connection");
                    break;

                case EngineConnectionInfoStatus.Active:
                    _log.System.Info("Engine connected for reloadprovider. EngineConnectionHandle: " + _engineConnection);
                    ExecuteReload();
                    break;

                case EngineConnectionInfoStatus.Queued:
                    ReloadQueued?.Invoke(this, new EventArgs());

                    break;
                default:
                    return;
            }
        }

        private void ExecuteReload()
        {
            // Only an Active update that arrives in the Waiting state starts the chain. If Abort
            // moved the state to Aborting while the run was queued, the abort is completed here
            // instead, and any other state is ignored.
            if (!_state.AdvanceFrom(ReloadState.Waiting, ReloadState.Reloading))
            {
                if (_state.Is(ReloadState.Aborting))
                {
                    StopForcedAbort();
                    FinishAborted();
                }

                return;
            }

            var reloadSequenceFinished = false;
            var reloadSuccess = false;
            var scriptLogFileName = string.Empty;
            ReloadProgressManager reloadProgressManager = null;
            IQixObject engineApp = null;

            TaskUtil.RunShort(() =>
            {
                _log.System.Info("Entering execute of reload sequence using EngineConnectionHandle: " + _engineConnection);
                ReloadStarted?.Invoke(this, new EventArgs());

                //starting trigger for status and logging
                reloadProgressManager = new ReloadProgressManager(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60), _engineConnection.EngineSdk, Guid.NewGuid(), _log);
            })
                .Then(() =>
                {
                    return _engineConnection.EngineSdk.OpenAppAsync(_app.ID.ToString(),
                        string.Empty, string.Empty, string.Empty, true);
                }, _reloadCancellationTokenSource.Token)
                .Then(doc =>
                {
                    // Throwing here ends the sequence as a failure instead of letting later steps
                    // run with a null engineApp.
                    if (doc == null)
                    {
                        throw new EngineOpenAppFailedException(string.Format(
                            CultureInfo.InvariantCulture, "Failed to open {0}", _app.Name));
                    }

                    engineApp = doc;
                    _log.System.Info(string.Format(CultureInfo.InvariantCulture,
                        "{0} opened", _app.Name));
                })
                .Then(() => { return engineApp.ClearAllAsync(true); }, _reloadCancellationTokenSource.Token)
                .Then(() =>
                {
                    // Polling starts only after the app has been opened and cleared, just before
                    // the reload request that uses the same handle.
                    reloadProgressManager.Start();
                })
                .Then(() =>
                {
                    var reloadParams = new ReloadParams { Mode = 1, Debug = false, Partial = false };
                    return engineApp.ReloadAsync(new AsyncHandle(reloadProgressManager.Handle.ToString()), reloadParams);
                }, _reloadCancellationTokenSource.Token)
                .Then(result =>
                {
                    // Stopping here writes the final progress summary as soon as the reload call
                    // returns, before the save.
                    reloadProgressManager.Stop();
                    _log.System.Info(string.Format(CultureInfo.InvariantCulture, "{0} reloaded",
                                _app.Name));

                    reloadSuccess = result.Success;
                    // Only the file name is kept, so "logs/app.log" becomes "app.log"; a null path
                    // yields null, which TryRemoveScriptLog skips.
                    scriptLogFileName = Path.GetFileName(result.ScriptLogFile);
                })
                .Then(() =>
                {
                    // A failed reload is not saved, but the chain continues so that the outcome is
                    // still recorded in the next step.
                    if (!reloadSuccess)
                    {
                        return TaskBuilder.FinishedTask();
                    }

                    return engineApp.SaveAsync(_app.ID.ToString());
                }, _reloadCancellationTokenSource.Token)
                .Then(() =>
                {
                    reloadSequenceFinished = true;
                    var previousState = _state.Advance(reloadSuccess ? ReloadState.Succeeded : ReloadState.Failed);

                    if (reloadSuccess)
                    {
                        _log.System.Info(string.Format(CultureInfo.InvariantCulture, "{0} saved", _app.Name));
                    }

                    // If Abort set Aborting while the reload was running, the finished result
                    // overwrites it here, so the run ends as Succeeded or Failed and only this
                    // warning notes the late abort.
                    if (previousState == ReloadState.Aborting)
                    {
                        _log.System.Warn(string.Format(CultureInfo.InvariantCulture,
                            "{0} already finished before abort was detected", _app.Name));
                    }
                })
                .HandleCanceled(() => { _log.System.Warn("Reload sequence cancelled for engine connection with handle: " + _engineConnection); })
                .Catch<Exception>(ex =>
                {
                    // Only a failure during Reloading becomes Failed; if the state is Aborting, it
                    // stays that way and the run ends as aborted in the final step.
                    if (_state.AdvanceFrom(ReloadState.Reloading, ReloadState.Failed))
                    {
                        _log.System.Warn("Reload sequence failed with exception for engine connection with handle: " + _engineConnection, ex);
                    }
                })
                .Finally(() =>
                {
                    // The state before Finishing decides the outcome: Succeeded finishes
                    // successfully, Aborting finishes as aborted, and any other state finishes as
                    // failed.
                    var previousState = _state.Advance(ReloadState.Finishing);
                    try
                    {
                        _log.System.Info("Exiting reload sequence for engine connection with handle: " +
                                         _engineConnection);
                        // Signals that cleanup has happened, so the delayed check started by Abort
                        // skips its forced release.
                        StopForcedAbort();
                        reloadProgressManager?.Stop();
                        reloadProgressManager?.Dispose();
                    }
                    catch (Exception e)
                    {
                        _log.System.Error("Failed releasing engine connection with handle: " + _engineConnection, e);
                    }
                    TryRemoveScriptLog(scriptLogFileName);
                    if (previousState == ReloadState.Succeeded)
                    {
                        _log.System.Info("Reload sequence was successful for engine connection with handle: " + _engineConnection);
                        FinishSuccess();
                    }
                    else
                    {
                        var aborting = previousState == ReloadState.Aborting;

                        _log.System.Error(string.Format(CultureInfo.InvariantCulture,
                                "Reload sequence was not successful (Result={0}, Finished={1}, Aborted={2}) for engine connection with handle: {3}",
                                reloadSuccess, reloadSequenceFinished, aborting, _engineConnection));
                        if (aborting)
                        {
                            FinishAborted();
                        }
                        else
                        {
                            FinishFailed(GetReloadFailMessage(reloadSuccess, reloadSequenceFinished));
                        }
                    }
                })
                .FailOnFaulted();
        }

        private void FinishSuccess()
        {
            _state.Advance(ReloadState.Finished);
            ReleaseEngineConnection();
            // SetResult throws if the task has already been completed, so each run must reach
            // exactly one Finish method.
            _completionSource.SetResult(null);
            ReloadCompleted?.Invoke(this, new EventArgs());
        }

        private void FinishFailed(string message = null)
        {
            _state.Advance(ReloadState.Finished);
            ReleaseEngineConnection();
            var failureMessage = message ?? "Task failed";
            _completionSource.SetException(new Exception(message));
            ReloadFailed?.Invoke(this, new ReloadFailedEventArgs(string.Empty, failureMessage));
        }

        private void FinishAborted()
        {
            _state.Advance(ReloadState.Finished);
            ReleaseEngineConnection();
            _completionSource.SetCanceled();
            ReloadAborted?.Invoke(this, new EventArgs());
        }

        public void ReleaseEngineConnection()
        {
            // The flag is set under the state's lock so that only the first caller, whether a
            // Finish method or Abort's forced release, unsubscribes and releases; later calls
            // return at once.
            lock (_state.Lock)
            {
                if (_connectionReleased)
                {
                    return;
                }
                _connectionReleased = true;
            }

            _engineConnection.EngineConnectionUpdate -= HandleEngineConnectionUpdate;
            try
            {
                _engineConnection.ReleaseConnection();
            }
            catch (Exception e)
            {
                _log.System.Error("Unexpected exception encountered when releasing engine connection with handle: " + _engineConnection,
                    e);
            }
        }

        public Task Abort()
        {
            // A run still waiting for a connection is aborted without touching the engine. If
            // AbortIfQueued returns true it finishes here; otherwise ExecuteReload finishes the
            // abort when the connection becomes active.
            if (_state.AdvanceFrom(ReloadState.Waiting, ReloadState.Aborting))
            {
                _log.System.Info("About to abort queued engine connection with handle: " + _engineConnection);
                if (_engineConnection.AbortIfQueued())
                {
                    FinishAborted();
                }

                return TaskBuilder.FinishedTask();
            }
            // Any state other than Reloading means the run has already ended or is already
            // aborting, so nothing is done.
            if (!_state.AdvanceFrom(ReloadState.Reloading, ReloadState.Aborting))
            {
                _log.System.Info("Failed to abort task which was already finished for engine connection with handle: " + _engineConnection);
                return TaskBuilder.FinishedTask();
            }

            _log.System.Info("About to abort active engine connection with handle: " + _engineConnection);

            try
            {
                // The token is the one passed to the chain's awaited steps, and CancelReload asks
                // the engine to stop the running reload; any failure is logged and the abort still
                // goes ahead.
                _reloadCancellationTokenSource.Cancel();
                _engineConnection.EngineSdk.CancelReload();
            }
            catch (Exception e)
            {
                _log.System.Error("Failed to abort engine connection with handle " + _engineConnection, e);
            }

            _log.System.Info("Aborted engine connection with handle: " + _engineConnection);

            // After 15 seconds, if the sequence's final step has not signalled _abortHandled, the
            // connection is released directly; the Task from Start is not completed here.
            return Task.Delay(TimeSpan.FromSeconds(15)).Then(() =>
            {
                if (_abortHandled.IsSet)
                {
                    return;
                }
                _log.System.Warn("Forced reload abort for engine connection with handle: " + _engineConnection);
                ReleaseEngineConnection();
            });
        }

        private void StopForcedAbort()
        {
            _abortHandled.Signal();
        }

        private string GetReloadFailMessage(bool reloadResult, bool reloadSequenceFinished)
        {
            // The checks run in order, so a run that failed before the reload call, with
            // reloadSuccess still false, gets the first message. The second message applies only
            // when the reload succeeded but a later step, such as the save, did not finish.
            if (!reloadResult)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "Reload failed in Engine. Check engine or script logs.");
            }

            if (!reloadSequenceFinished)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "The sequence of events was not completed. Check engine or script logs.");
            }

            return "Unexpected reload failure";
        }

        private void TryRemoveScriptLog(string scriptLogFileName)
        {
            if (string.IsNullOrWhiteSpace(scriptLogFileName))
            {
                return;
            }

            try
            {
                ScriptLogArchiveRequest?.Invoke(this, scriptLogFileName);
            }
            catch (Exception e)
            {
                _log.System.Error("Failed to remove script log.", e);
            }
        }

        public void Release()
        {
            if (_released)
            {
                return;
            }

            // TrySetCanceled has no effect if a Finish method has already completed the task;
            // otherwise anyone awaiting Start sees the task cancelled.
            _completionSource.TrySetCanceled();
            _reloadCancellationTokenSource?.Dispose();
            _abortHandled?.Dispose();

            _released = true;
        }

        /// <summary>
        /// Values follow a run's life: waiting for a connection, reloading, aborting on request, a
        /// recorded result, the final step, and done.
        /// </summary>
        private enum ReloadState
        {
            Waiting,
            Reloading,
            Aborting,
            Failed,
            Succeeded,
            Finishing,
            Finished
        }
    }
}
