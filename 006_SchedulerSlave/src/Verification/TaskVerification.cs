/*
 * Decides whether this node may run a given task and, if not, why. Node and engine configuration
 * arrive through the two Update methods under one lock, and the private getters throw while a
 * value is unknown. CanExecuteTask turns that and every other exception into a refusal with a
 * message. Reload tasks also need an enabled engine, a live engine connection checked through a
 * cached, retried alive call, and sync rules that link the task's app to the local node.
 * Repository and engine calls are waited on synchronously.
 */
using System;
using System.Collections.Generic;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.EngineWrapper;
using Scheduler.Monitoring.Logging.Scope;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Util;

namespace Scheduler.Slave.Verification
{
  using System.Diagnostics.CodeAnalysis;

  [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Class is a singleton which will live as long as the application")]
  public class TaskVerification : ITaskVerification
  {
    /// <summary>
    /// Passed as the time span of the engine-alive cache built in the constructor.
    /// </summary>
    private const int ENGINE_VERIFICATION_INTERVAL_SECONDS = 5;
    private readonly ILogScope _log;
    private readonly IRepositoryClient _repositoryWrapper;
    private readonly CachedTaskResult<bool> _engineConnectedCache;
    private readonly RetryingTaskExecutor _retryingTaskExecutor;
    private readonly object _configurationLock = new object();
    private Uri _engineUri;
    private Guid? _localNodeId;
    private string _localHostName;
    private bool? _engineEnabled;

    /// <summary>
    /// Supplies a default retrying executor for EngineConnectionIsAlive; the other constructor
    /// accepts one from the caller.
    /// </summary>
    public TaskVerification(IClock clock, ILogScope logScope, IRepositoryClient repositoryWrapper, IEngineSDKProvider engineSdkProvider)
      : this(clock, logScope, repositoryWrapper, engineSdkProvider, new RetryingTaskExecutor(clock, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), 2))
    {
    }

    public TaskVerification(IClock clock, ILogScope logScope, IRepositoryClient repositoryWrapper, IEngineSDKProvider engineSdkProvider, RetryingTaskExecutor retryingTaskExecutor)
    {
      _log = logScope.SubScope(GetType());
      _repositoryWrapper = repositoryWrapper.With(_log);

      // The factory reads EngineUri only when the cache needs a new SDK, so an unknown URI throws
      // from that lookup rather than from this constructor.
      var engineSdkCache = new CachedTaskResult<IEngineSDK>(clock, TimeSpan.FromDays(365), TimeSpan.FromSeconds(2),
        () => engineSdkProvider.CreateAsService(EngineUri, "TaskVerification"));
      var aliveFetchRetrier = new RetryingTaskExecutor(clock, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), 3);
      _engineConnectedCache = new CachedTaskResult<bool>(clock, TimeSpan.FromSeconds(ENGINE_VERIFICATION_INTERVAL_SECONDS), async () =>
      {
        _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.HealthReport, "Updating engine connection status");
        var engineSdk = await engineSdkCache.Get();
        try
        {
          return await aliveFetchRetrier.Execute(() => engineSdk.IsAlive(), _ => { }, CancellationToken.None);
        }
        catch (Exception)
        {
          // A failed alive check clears the SDK cache and disposes the SDK, so the next refresh
          // builds a new SDK from the current EngineUri. Rethrowing lets EngineConnectionIsAlive
          // report the engine as not alive.
          using (engineSdk)
          {
            engineSdkCache.Clear();
          }

          throw;
        }
      });

      _retryingTaskExecutor = retryingTaskExecutor;
    }

    /// <summary>
    /// Both values are replaced inside one lock, and null marks them unknown, so the matching
    /// getter throws until a later update.
    /// </summary>
    public void UpdateNodeConfiguration(Guid? localNodeId, string localHostName)
    {
      lock (_configurationLock)
      {
        _localNodeId = localNodeId;
        _localHostName = localHostName;
      }
    }

    public void UpdateEngineConfiguration(Uri engineUri, bool? engineEnabled)
    {
      lock (_configurationLock)
      {
        _engineUri = engineUri;
        _engineEnabled = engineEnabled;
      }
    }

    /// <summary>
    /// Each getter locks on its own and throws InvalidOperationException while its value is
    /// unknown, which CanExecuteTask's catch turns into a refusal.
    /// </summary>
    private Uri EngineUri
    {
      get
      {
        lock (_configurationLock)
        {
          if (_engineUri == null)
          {
            throw new InvalidOperationException("Engine Uri not known.");
          }

          return _engineUri;
        }
      }
    }

    private string LocalHostName
    {
      get
      {
        lock (_configurationLock)
        {
          if (_localHostName == null)
          {
            throw new InvalidOperationException("Local host name not known.");
          }

          return _localHostName;
        }
      }
    }

    private bool EngineEnabled
    {
      get
      {
        lock (_configurationLock)
        {
          if (!_engineEnabled.HasValue)
          {
            throw new InvalidOperationException("Engine Enabled not known.");
          }

          return _engineEnabled.Value;
        }
      }
    }

    private Guid LocalNodeId
    {
      get
      {
        lock (_configurationLock)
        {
          if (!_localNodeId.HasValue)
          {
            throw new InvalidOperationException("Local node id not known.");
          }

          return _localNodeId.Value;
        }
      }
    }

    public TaskVerificationResponse CanExecuteTask(Guid taskId)
    {
      // Read inside the try, so an unknown host name produces a refusal instead of throwing out
      // of this method.
      var result = new TaskVerificationResponse {CanExecuteTask = true };
      try
      {
        // Set first so later refusals carry the host name; if it is unknown, HostName stays unset.
        result.HostName = LocalHostName;
        var repoTask = _repositoryWrapper.GetTask(taskId, CancellationToken.None).Result;
        if (repoTask == null)
        {
          result.CanExecuteTask = false;
          result.ErrorMessage = "Unable to get task-id: {0} from QRS.".With(taskId);
          return result;
        }
        // Task types not handled below keep CanExecuteTask true without further checks.
        switch (repoTask.TaskType)
        {
          case TaskTypeEnum.Reload:
            // A disabled engine is refused before any engine connection is attempted, and the
            // sync-rule lookup happens only for a live engine.
            if (!EngineEnabled)
            {
              result.CanExecuteTask = false;
              result.ErrorMessage = "Engine is disabled";
              return result;
            }

            if (!EngineConnectionIsAlive().Result)
            {
              result.CanExecuteTask = false;
              result.ErrorMessage = "Engine not alive";
              return result;
            }

            // CanExecuteReload writes its own error message when it refuses.
            result.CanExecuteTask = CanExecuteReload(_repositoryWrapper.Get<ReloadTask>(taskId).Result, result);
            break;
          case TaskTypeEnum.ExternalProgram:
            if (!CanExecuteExternalProgram(_repositoryWrapper.Get<ExternalProgramTask>(taskId).Result))
            {
              result.CanExecuteTask = false;
              result.ErrorMessage = "Could not get ExternalProgramTask with Id {0}".With(taskId);
            }

            break;
          case TaskTypeEnum.UserSync:
            if (!CanExecuteUserSync(_repositoryWrapper.Get<UserSyncTask>(taskId).Result))
            {
              result.CanExecuteTask = false;
              result.ErrorMessage = "Could not get UserSyncTask with Id {0}".With(taskId);
            }

            break;
        }
      }
      catch (Exception e)
      {
        result.CanExecuteTask = false;
        result.ErrorMessage = "Exception encountered when verifying Task to execute. Exception-message: {0}".With(e.Message);
      }

      return result;
    }

    /// <summary>
    /// Refuses when the task, its app or the app ID is missing; otherwise the sync rules for the
    /// app decide.
    /// </summary>
    private bool CanExecuteReload(ReloadTask reloadTask, TaskVerificationResponse taskVerificationResponse)
    {
      if (reloadTask == null || reloadTask.App == null || reloadTask.App.ID == Guid.Empty)
      {
        taskVerificationResponse.ErrorMessage = "ReloadTask found {0}, App found {1}".With(reloadTask != null, reloadTask != null && reloadTask.App != null && reloadTask.App.ID == Guid.Empty);
        return false;
      }

      var canExecute = SyncRulesAppApproval(reloadTask.App.ID);
      if (!canExecute)
      {
        taskVerificationResponse.ErrorMessage = "No ServerNodeConfigurations found in load balancing rules for App (name/id) {0}/{1}".With(reloadTask.App.Name, reloadTask.App.ID);
      }

      return canExecute;
    }

    private async Task<bool> EngineConnectionIsAlive()
    {
      try
      {
        // Any exception, including one after the retries run out, counts as not alive and clears
        // the cached alive result.
        return await _retryingTaskExecutor.Execute(() => _engineConnectedCache.Get(), _ => { }, CancellationToken.None);
      }
      catch (Exception e)
      {
        _log.System.TraceInfo(Monitoring.Logging.TraceLogFacility.HealthReport, "Engine connection failed: {0}", e.Message);
        _engineConnectedCache.Clear();
        return false;
      }
    }

    private bool SyncRulesAppApproval(Guid appId)
    {
      // Asks the repository which nodes the sync rules link to the App resource with this ID. The
      // task may run only if the list contains LocalNodeId, which throws while the node ID is
      // unknown.
      var apiUrlBase = "systemrule/sync/linkednodes";
      var dictionaryParameters = new Dictionary<string, string>
        {
          {"resourcetype", typeof(App).Name},
          {"resourceid", appId.ToString()}
        };
      var task = _repositoryWrapper.Get<List<Guid>>(apiUrlBase, parameters: dictionaryParameters);
      return task.Result.Contains(LocalNodeId);
    }

    /// <summary>
    /// User sync and external program tasks only need to exist in the repository.
    /// </summary>
    private bool CanExecuteUserSync(UserSyncTask userSyncTask)
    {
      return userSyncTask != null;
    }

    private bool CanExecuteExternalProgram(ExternalProgramTask externalProgramTask)
    {
      return externalProgramTask != null;
    }
  }
}
