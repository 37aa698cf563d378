/*
 * Coordinates the scheduler master role by wiring the task, chain, schedule, slave and execution
 * managers together and driving them through active, inactive and closed states. The constructor
 * links chain triggers to task starts and task session outcomes back to the chain manager. It then
 * hands TransitionTo and Refresh to an ActivationState, through which Activate, Deactivate and
 * Shutdown route every state change. Each transition starts or stops the managers in a fixed
 * order, with notification listening started last and stopped first. OnNotification dispatches
 * change notifications for eight object types to the matching manager, and a notification
 * disruption refreshes schedules, chains, slaves and tasks.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Logging;
using Scheduler.Communication.Notification;
using Scheduler.Communication.Settings;
using Scheduler.Core;
using Scheduler.Domain.Model;
using Scheduler.Master.Chain;
using Scheduler.Master.Executor;
using Scheduler.Master.Schedule;
using Scheduler.Master.Slave;
using Scheduler.Master.Task;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Singleton class with service lifetime")]
    public class MasterCoordinator : IMasterCoordinator
    {
        /// <summary>
        /// Pause before a non-startup activation starts processing; for example Activate(false)
        /// waits these 30 seconds after event listening is switched on and before the slave manager
        /// is activated.
        /// </summary>
        private static readonly TimeSpan MasterTakeoverDelay = TimeSpan.FromSeconds(30);

        private readonly ILogScope _log;
        private readonly IExecutionManager _executionManager;
        private readonly ITaskManager _taskManager;
        private readonly Slave.ISlaveManager _slaveManager;
        private readonly IChainManager _chainManager;
        private readonly IScheduleManager _scheduleManager;
        private readonly INotificationListenerRegistration _notificationRegistration;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// Receives TransitionTo and Refresh as callbacks; every public state request goes through
        /// it rather than calling the transition methods directly.
        /// </summary>
        private readonly ActivationState _activationState;
        /// <summary>
        /// Guards _startupActivation, which Activate and Deactivate write and TransitionToActive
        /// reads, possibly on different threads.
        /// </summary>
        private readonly object _lock = true;

        /// <summary>
        /// True only when the last Activate call was a startup activation; it decides whether the
        /// takeover delay is skipped.
        /// </summary>
        private bool _startupActivation;

        /// <summary>
        /// Stores the managers, then registers two listeners. Chain triggers start the task with
        /// that id through _taskManager.Get, doing nothing when no task is found, and task session
        /// outcomes are forwarded to the chain manager. It then builds the ActivationState and
        /// registers for eight notification types. Those type names are upper case so they match
        /// the case labels in OnNotification, which upper-cases ObjectType before comparing. A
        /// disruption runs OnNotificationDisruption through TaskUtil.Separate.
        /// </summary>
        public MasterCoordinator(
            ILogScope logScope,
            IExecutionManager executionManager,
            ITaskManager taskManager,
            Slave.ISlaveManager slaveManager,
            IChainManager chainManager,
            IScheduleManager scheduleManager,
            ISettingsManager settingsManager,
            INotificationManager notificationManager,
            INodeConfig nodeConfig)
        {
            _log = logScope.SubScope(GetType(), null, null, null, null, null, settingsManager);
            _executionManager = executionManager;
            _taskManager = taskManager;
            _slaveManager = slaveManager;
            _chainManager = chainManager;
            _scheduleManager = scheduleManager;
            _taskManager = taskManager;

            // Register that task triggering is handled by chain manager
            _chainManager.AddTriggerListener((taskId, user) => _taskManager.Get(taskId)?.Start(user));

            // Register task result handling
            _taskManager.AddSessionListener((task, sessionId, result, user) =>
            {
                // Triggered, Success and Failure outcomes are passed to the chain manager by task
                // id; Aborted is never forwarded, so an aborted task does not move its chain on,
                // and any other value is ignored.
                switch (result)
                {
                    case TaskSessionProgress.Triggered:
                        _chainManager.TaskTriggered(task.Id, user);
                        break;
                    case TaskSessionProgress.Success:
                        _chainManager.TaskSucceeded(task.Id, user);
                        break;
                    case TaskSessionProgress.Failure:
                        _chainManager.TaskFailed(task.Id, user);
                        break;
                    case TaskSessionProgress.Aborted:
                        // With this setting on, the abort is only logged; with it off, nothing
                        // happens for an aborted task.
                        if (nodeConfig.AppConfig.DisableLegacyTaskEventTriggerBehavior)
                        {
                            _log.System.Info("Task was aborted. If task was part of a chain the processing will stop here. To treat an aborted task as failure, please set DisableLegacyTaskEventTriggerBehavior to false.");
                        }

                        break;
                }
            });

            // Remember settings
            _settingsManager = settingsManager;

            // Setup activation
            _activationState = new ActivationState(TransitionTo, Refresh);

            // Setup notifications
            _notificationRegistration = notificationManager.RegisterListener(
                new[] { "SCHEMAEVENT", "COMPOSITEEVENT", "COMPOSITEEVENTRULE", "RELOADTASK", "EXTERNALPROGRAMTASK", "USERSYNCTASK", "SCHEDULERSERVICE", "SERVERNODECONFIGURATION" },
                OnNotification,
                changeInfo => TaskUtil.Separate(OnNotificationDisruption()));
        }

        /// <summary>
        /// Records whether this is a startup activation before requesting the Active state, so
        /// TransitionToActive can skip the takeover delay; the returned task comes from the
        /// activation state.
        /// </summary>
        public System.Threading.Tasks.Task Activate(bool startup)
        {
            lock (_lock)
            {
                _startupActivation = startup;
            }

            _log.System.Info("Waiting to transition master into state {0}.".With(ActivationState.ActivationStatus.Active));
            return _activationState.TransitionTo(ActivationState.ActivationStatus.Active);
        }

        /// <summary>
        /// Clears the startup flag, so any activation that reads it before Activate sets it again
        /// is treated as a takeover and waits the delay.
        /// </summary>
        public System.Threading.Tasks.Task Deactivate()
        {
            lock (_lock)
            {
                _startupActivation = false;
            }

            return _activationState.TransitionTo(ActivationState.ActivationStatus.Inactive);
        }

        /// <summary>
        /// Requests the Closed state; unlike Deactivate it leaves _startupActivation unchanged.
        /// </summary>
        public System.Threading.Tasks.Task Shutdown()
        {
            return _activationState.TransitionTo(ActivationState.ActivationStatus.Closed);
        }

        /// <summary>
        /// Retries the requested transition until one attempt completes without throwing or
        /// cancellation is requested; each failure is logged as a warning and retried at once, with
        /// no pause between attempts. When cancellation ends the loop, the method returns normally
        /// instead of throwing. For example, a cancelled takeover delay throws inside the try, is
        /// logged, and the loop condition then stops.
        /// </summary>
        private async System.Threading.Tasks.Task TransitionTo(ActivationState.ActivationStatus status, CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                _log.System.Info("Trying to transition master into state {0}.".With(status));

                try
                {
                    // A status outside the three cases does nothing and is still logged as a
                    // success.
                    switch (status)
                    {
                        case ActivationState.ActivationStatus.Active:
                            await TransitionToActive(cancellation);
                            break;
                        case ActivationState.ActivationStatus.Inactive:
                            await TransitionToInactive();
                            break;
                        case ActivationState.ActivationStatus.Closed:
                            await TransitionToClosed();
                            break;
                    }

                    _log.System.Info("Successfully transitioned master into state {0}.".With(status));
                }
                catch (Exception e)
                {
                    _log.System.Warn("Failed to transfer master into state {0}.".With(status), e);
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Order matters: event listening starts before the takeover delay, slaves and tasks are
        /// activated before event processing and chains, schedules follow, and notification
        /// listening starts only after everything else is up.
        /// </summary>
        private async System.Threading.Tasks.Task TransitionToActive(CancellationToken cancellation)
        {
            _log.System.Debug("Activating master");

            // Start listening for events
            _executionManager.ActivateEventListening();

            // Wait before performing take-over to give previous master a chance to shut down.
            bool takingOver;
            lock (_lock)
            {
                // A takeover is any activation not flagged as startup.
                takingOver = !_startupActivation;
            }

            if (takingOver)
            {
                _log.Service.Log(UseCase.ServiceStarted, "Master is taking over, waiting for {0} to start processing".With(MasterTakeoverDelay), "Start master");
                _log.System.Info("Master is starting, waiting for {0} to let other masters finish up processing".With(MasterTakeoverDelay));
                await System.Threading.Tasks.Task.Delay(MasterTakeoverDelay, cancellation);
            }

            // Activate sub components
            await _slaveManager.Activate();
            await _taskManager.Activate(cancellation);
            // Checkpoint between steps so a cancelled transition does not go on to activate later
            // components.
            TaskUtil.CancelIfRequested(cancellation, "Master transition into active cancelled.");

            // Start processing
            _executionManager.ActivateEventProcessing();
            await _chainManager.Activate(cancellation);
            TaskUtil.CancelIfRequested(cancellation, "Master transition into active cancelled.");
            // Called synchronously, unlike the chain and task activations.
            _scheduleManager.Activate(cancellation);
            TaskUtil.CancelIfRequested(cancellation, "Master transition into active cancelled.");

            // Start listening to notifications
            await _notificationRegistration.StartListening();

            _log.Service.Log(UseCase.ServiceStarted, "Master is activated on {0}".With(_settingsManager.LocalHostName), "Start master");
        }

        /// <summary>
        /// Stops notifications first so no change events reach the managers while they wind down,
        /// then stops schedules and execution synchronously before slave, chain and task
        /// deactivation run concurrently. A failure in any of the three throws here, and
        /// TransitionTo then retries the whole sequence.
        /// </summary>
        private async System.Threading.Tasks.Task TransitionToInactive()
        {
            _log.System.Debug("Deactivating master");

            await _notificationRegistration.StopListening();
            _scheduleManager.Deactivate();
            _executionManager.Deactivate();

            await System.Threading.Tasks.Task.WhenAll(
                _slaveManager.Deactivate(),
                _chainManager.Deactivate(),
                _taskManager.Deactivate()
            );

            _log.Service.Log(UseCase.ServiceStopped, "Inactive.", "Pause master");
            _log.Service.Log(UseCase.ServiceStopped, "Master is deactivated on {0}".With(_settingsManager.LocalHostName), "Stop master");
        }

        /// <summary>
        /// Same order as deactivation, but the schedule, chain and task managers are shut down
        /// rather than deactivated; slaves and execution are only deactivated.
        /// </summary>
        private async System.Threading.Tasks.Task TransitionToClosed()
        {
            _log.System.Debug("Shutting down master");

            await _notificationRegistration.StopListening();
            _scheduleManager.Shutdown();
            _executionManager.Deactivate();

            await System.Threading.Tasks.Task.WhenAll(
                _slaveManager.Deactivate(),
                _chainManager.Shutdown(),
                _taskManager.Shutdown()
            );

            _log.Service.Log(UseCase.ServiceStopped, "Shutdown", "Stop master");
            _log.Service.Log(UseCase.ServiceStopped, "Master is shut down on {0}".With(_settingsManager.LocalHostName), "Stop master");
        }

        /// <summary>
        /// Runs as the activation state's refresh callback: schedules are refreshed first, then
        /// chain, slave and task refreshes run concurrently, and the returned task completes when
        /// all three do.
        /// </summary>
        private System.Threading.Tasks.Task Refresh(CancellationToken cancellation)
        {
            _log.System.Info("Detected a notification interruption, refreshing configuration");

            _scheduleManager.Refresh(cancellation);

            return System.Threading.Tasks.Task.WhenAll(
                _chainManager.Refresh(cancellation),
                _slaveManager.Refresh(),
                _taskManager.Refresh(cancellation)
            );
        }

        /// <summary>
        /// Never throws: a TaskCanceledException from the activation state is logged at debug level
        /// as a skipped refresh, and any other error is logged as a warning.
        /// </summary>
        private async System.Threading.Tasks.Task OnNotificationDisruption()
        {
            _log.System.Info("Detected a notification interruption, refreshing configuration");

            try
            {
                await _activationState.Refresh();
            }
            catch (TaskCanceledException)
            {
                _log.System.Debug("Refresh of master skipped.");
            }
            catch (Exception e)
            {
                _log.System.Warn("Failed to refresh master.", e);
            }
        }

        /// <summary>
        /// Routes one change notification by its upper-cased object type and its change type; types
        /// or change types without a case are ignored, and any exception is logged as an error and
        /// not rethrown to the notification source.
        /// </summary>
        private void OnNotification(ExternalChangeInfo changeInfo)
        {
            try
            {
                switch (changeInfo.ObjectType.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "SCHEMAEVENT":
                        switch (changeInfo.ChangeType)
                        {
                            case ChangeType.Add:
                                _scheduleManager.TriggerAdded(changeInfo.ObjectID);
                                break;
                            case ChangeType.Update:
                                _scheduleManager.TriggerChanged(changeInfo.ObjectID);

                                break;
                            case ChangeType.Delete:
                                _scheduleManager.TriggerDeleted(changeInfo.ObjectID);
                                break;
                        }

                        break;
                    // Only deletions of a rule are forwarded; additions and updates are ignored.
                    case "COMPOSITEEVENTRULE":
                        switch (changeInfo.ChangeType)
                        {
                            case ChangeType.Delete:
                                _chainManager.TriggerRuleChange(changeInfo.ObjectID);
                                break;
                        }

                        break;
                    case "COMPOSITEEVENT":
                        switch (changeInfo.ChangeType)
                        {
                            case ChangeType.Add:
                                _chainManager.TriggerAdded(changeInfo.ObjectID);
                                break;
                            case ChangeType.Update:
                                _chainManager.TriggerChanged(changeInfo.ObjectID);
                                break;
                            case ChangeType.Delete:
                                _chainManager.TriggerDeleted(changeInfo.ObjectID);
                                break;
                        }

                        break;

                    // The three task kinds share one handling: a delete or update looks the task
                    // up and does nothing if it is unknown, a delete runs with UserInfo.Empty, and
                    // an add hands the id to the task manager.
                    case "RELOADTASK":
                    case "EXTERNALPROGRAMTASK":
                    case "USERSYNCTASK":
                        switch (changeInfo.ChangeType)
                        {
                            case ChangeType.Delete:
                                var t = _taskManager.Get(changeInfo.ObjectID);
                                t?.Delete(UserInfo.Empty);
                                break;
                            case ChangeType.Add:
                                _taskManager.TaskAdded(changeInfo.ObjectID);
                                break;
                            case ChangeType.Update:
                                var task = _taskManager.Get(changeInfo.ObjectID);
                                task?.ConfigurationChanged();
                                break;
                        }

                        break;
                    case "SCHEDULERSERVICE":
                        switch (changeInfo.ChangeType)
                        {
                            case ChangeType.Add:
                                _slaveManager.SchedulerAdded(changeInfo.ObjectID);
                                break;
                            case ChangeType.Update:
                                _slaveManager.SchedulerUpdated(changeInfo.ObjectID);
                                break;
                            case ChangeType.Delete:
                                _slaveManager.SchedulerDeleted(changeInfo.ObjectID);
                                break;
                        }

                        break;
                    // Only updates are handled for server node configuration.
                    case "SERVERNODECONFIGURATION":
                        switch (changeInfo.ChangeType)
                        {
                            case ChangeType.Update:
                                _slaveManager.ServerNodeConfigurationUpdated(changeInfo.ObjectID);
                                break;
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                _log.System.Error("Unexpected exception caught in Master notification from QRS", e);
            }
        }
    }
}
