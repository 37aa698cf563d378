/*
 * Moves a scheduler slave node between active, inactive and closed states and pushes current
 * settings into the components that depend on them. Activate, Deactivate and Shutdown hand a
 * target status to the activation state object, which calls back into TransitionTo.
 * Settings-update events start a refresh through that same object. UpdateSettings forwards engine
 * limits, host names, IDs, the engine URI and the impersonation flag to the master manager, engine
 * connection manager, task verification and task factory.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Logging;
using Scheduler.Communication.Settings;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.EngineWrapper;
using Scheduler.Slave.Master;
using Scheduler.Monitoring.Util;
using Scheduler.Slave.Tasks;
using Scheduler.Slave.Verification;

namespace Scheduler.Slave
{
  using System.Diagnostics.CodeAnalysis;

  [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
  internal class SlaveCoordinator : ISlaveCoordinator
  {
    private readonly ILogScope _log;
    private readonly ISettingsManager _settingsManager;
    private readonly IMasterManager _masterManager;
    private readonly IEngineConnectionManager _engineConnectionManager;
    private readonly ITaskVerification _taskVerification;
    private readonly ITaskFactory _taskFactory;
    private readonly ActivationState _activationState;

    public SlaveCoordinator(
      ILogScope logScope,
      ISettingsManager settingsManager,
      IMasterManager masterManager,
      IEngineConnectionManager engineConnectionManager,
      ITaskVerification taskVerification,
      ITaskFactory taskFactory)
    {
      _log = logScope.SubScope(GetType(), serviceInfoSupplier: settingsManager);
      _settingsManager = settingsManager;
      _masterManager = masterManager;
      _engineConnectionManager = engineConnectionManager;
      _taskVerification = taskVerification;
      _taskFactory = taskFactory;

      // The handler starts a refresh without awaiting it, so failures and cancellations are
      // handled inside Refresh, not by the event's raiser.
      _settingsManager.UpdatedEvent += (s, e) => Refresh().Separate();
      // Built last because its callbacks use the fields assigned above; the second lambda ignores
      // its argument and re-applies all settings.
      _activationState = new ActivationState(TransitionTo, c => UpdateSettings());
    }

    public Task Activate(bool startup)
    {
      return _activationState.TransitionTo(ActivationState.ActivationStatus.Active);
    }

    public Task Deactivate()
    {
      return _activationState.TransitionTo(ActivationState.ActivationStatus.Inactive);
    }

    public Task Shutdown()
    {
      return _activationState.TransitionTo(ActivationState.ActivationStatus.Closed);
    }

    /// <summary>
    /// Refresh runs detached from the settings event, so every exception must be caught here: a
    /// cancellation is logged at debug level with the current status, and anything else as a
    /// warning.
    /// </summary>
    private async Task Refresh()
    {
      try
      {
        await _activationState.Refresh();
      }
      catch (TaskCanceledException)
      {
        _log.System.Debug("Refresh skipped in state {0}".With(_activationState.Status));
      }
      catch (Exception e)
      {
        _log.System.Warn("Failed to refresh slave.", e);
      }
    }

    /// <summary>
    /// Repeats the transition until it succeeds or the token is cancelled, with no pause between
    /// attempts; a token already cancelled on entry means nothing is attempted.
    /// </summary>
    private async Task TransitionTo(ActivationState.ActivationStatus status, CancellationToken cancellation)
    {
      while (!cancellation.IsCancellationRequested)
      {
        _log.System.Info("Trying to transition slave into state {0}.".With(status));
        try
        {
          switch (status)
          {
            case ActivationState.ActivationStatus.Active:
              await TransitionToActive();
              break;
            case ActivationState.ActivationStatus.Inactive:
              await TransitionToInactive();
              break;
            // Shutdown deactivates exactly like Inactive; the two differ only in the status
            // recorded by the activation state.
            case ActivationState.ActivationStatus.Closed:
              await TransitionToInactive();
              break;
          }

          _log.System.Info("Successfully transitioned slave into state {0}.".With(status));
          return;
        }
        catch (Exception e)
        {
          _log.System.Warn("Failed to transition slave into state {0}.".With(status), e);
        }
      }
    }

    /// <summary>
    /// An exception from UpdateSettings skips the start-slave service entry and sends TransitionTo
    /// into another attempt, which calls Activate again.
    /// </summary>
    private async Task TransitionToActive()
    {
      _log.System.Debug("Activating slave");
      _masterManager.Activate();
      await UpdateSettings();
      _log.Service.Log(UseCase.StartSlave, "Slave is activated on {0}".With(_settingsManager.LocalHostName), "Start slave");
    }

    private Task TransitionToInactive()
    {
      _log.System.Debug("Deactivating slave");
      _masterManager.Deactivate();
      _log.Service.Log(UseCase.StopSlave, "Slave is deactivated on {0}".With(_settingsManager.LocalHostName), "Stop slave");
      return TaskUtil.SuccessfulTask();
    }

    /// <summary>
    /// An exception in one step stops the remaining steps but keeps the earlier ones applied.
    /// </summary>
    private Task UpdateSettings()
    {
      UpdateLocalScheduler();
      UpdateMasterScheduler();
      UpdateTaskFactory();
      UpdateLocalEngine();
      return TaskUtil.SuccessfulTask();
    }

    /// <summary>
    /// A missing local scheduler is still audited with "&lt;unknown&gt;" values. The engine limits
    /// then stay as they were, but task verification receives a null node ID and host name, so
    /// CanExecuteTask refuses tasks until a later update.
    /// </summary>
    private void UpdateLocalScheduler()
    {
      var localScheduler = _settingsManager.LocalScheduler;

      _log.System.Info("Updating slave settings");
      if (localScheduler == null)
      {
        _log.System.Debug("Could not find local scheduler in repository.");
      }

      var settings = localScheduler?.Settings;
      _log.Audit.LogSettingsChange(
        "Updating local scheduler settings: max concurrent engines = {0}, engine timeout (m) = {1}".With(
          settings?.MaxConcurrentEngines.ToString(CultureInfo.InvariantCulture) ?? "<unknown>",
          settings?.EngineTimeout.ToString(CultureInfo.InvariantCulture) ?? "<unknown>"), settings);

      if (settings != null)
      {
        // EngineTimeout counts minutes; for example, 30 becomes a 30-minute TimeSpan.
        _engineConnectionManager.UpdateSchedulerConfiguration(
          settings.MaxConcurrentEngines,
          TimeSpan.FromMinutes(settings.EngineTimeout));
      }

      _taskVerification.UpdateNodeConfiguration(
        localScheduler?.ServerNodeConfiguration.ID,
        localScheduler?.ServerNodeConfiguration.HostName);
    }

    /// <summary>
    /// Null values are forwarded as they are, so a missing master scheduler reaches the master
    /// manager as a null host name.
    /// </summary>
    private void UpdateMasterScheduler()
    {
      var masterScheduler = _settingsManager.MasterScheduler;
      if (masterScheduler == null)
      {
        _log.System.Debug("Could not find master scheduler in repository.");
      }

      _log.Audit.LogSettingsChange(
        "Updating master scheduler settings: host name = {0}".With(masterScheduler?.ServerNodeConfiguration.HostName ?? "<unknown>"), masterScheduler?.Settings);

      _masterManager.SettingsUpdated(masterScheduler?.ServerNodeConfiguration.HostName, _settingsManager.LocalScheduler?.ID);
    }

    /// <summary>
    /// The URI uses the engine host and its first listener port, and an empty port list makes First
    /// throw out of UpdateSettings. A missing engine sends null to both consumers, which leaves
    /// task verification's engine values unknown.
    /// </summary>
    private void UpdateLocalEngine()
    {
      var localEngine = _settingsManager.LocalEngine;
      if (localEngine == null)
      {
        _log.System.Debug("Could not find local engine in repository.");
      }

      var engineUri = localEngine == null
        ? null
        : Garvovex.Sense.Common.Communication.URLGenerator.GetServiceURL(
          Garvovex.Sense.Common.Communication.ServiceType.QES,
          localEngine.ServerNodeConfiguration.HostName,
          localEngine.Settings.ListenerPorts.First());

      _log.Audit.LogSettingsChange(
        "Updating local engine settings: engine uri = {0}, engine enabled (m) = {1}".With(
          engineUri?.ToString() ?? "<unknown>",
          localEngine?.ServerNodeConfiguration.EngineEnabled.ToString() ?? "<unknown>"), localEngine?.Settings);

      _engineConnectionManager.UpdateEngineConfiguration(engineUri);

      _taskVerification.UpdateEngineConfiguration(engineUri, localEngine?.ServerNodeConfiguration.EngineEnabled);
    }

    /// <summary>
    /// The local cluster setting is used first and the master's is the fallback: if local is null
    /// and master is true, the result is true. If neither has a value, the factory keeps its
    /// previous setting.
    /// </summary>
    private void UpdateTaskFactory()
    {
      var taskImpersonation = _settingsManager.LocalScheduler?.ServerNodeConfiguration?.ServiceCluster?.Settings?.TasksImpersonation
        ?? _settingsManager.MasterScheduler?.ServerNodeConfiguration?.ServiceCluster?.Settings?.TasksImpersonation;

      if (taskImpersonation.HasValue)
      {
        _taskFactory.UpdateFactorySettings(taskImpersonation.Value);
      }
      else
      {
        _log.System.Warn("Unable to update TaskImpersonation for TaskFactory. Local scheduler not specified.");
      }
    }
  }
}
