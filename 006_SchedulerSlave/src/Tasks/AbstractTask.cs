using System;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.EngineWrapper;
using Scheduler.Domain.Model;
using Scheduler.Slave.Execution;

namespace Scheduler.Slave.Tasks
{
  /// <summary>
  /// Abstract base task to be inherited by any implemented task.
  /// </summary>
  public abstract class AbstractTask : ISchedulerTask, ITaskInfoSupplier
  {
    /// <summary>
    /// Subclasses override the Internal* hooks; the public methods add the shared steps around
    /// them.
    /// </summary>
    protected AbstractTask(IUserInfo user, ITask domainTask, ITaskOperational domainOperational)
    {
      TriggeringUser = user;
      DomainTask = domainTask;
      DomainOperational = domainOperational;
    }

    public Guid Id
    {
      get { return DomainTask.ID; }
    }

    protected ITask DomainTask { get; }

    protected ITaskOperational DomainOperational { get; }

    /// <summary>
    /// Indicates if the task is enabled.
    /// </summary>
    public bool Enabled
    {
      get { return DomainTask.Enabled; }
    }

    /// <summary>
    /// Gets the maximum time to allow the task to run.
    /// </summary>
    public TimeSpan SessionTimeoutInMinutes
    {
      get { return TimeSpan.FromMinutes(DomainTask.TaskSessionTimeout); }
    }

    /// <summary>
    /// Max number of retries allowed for this task.
    /// </summary>
    public int MaxRetries
    {
      get { return DomainTask.MaxRetries; }
    }

    protected IExecutionContext Context { get; private set; }

    protected string Name
    {
      get { return DomainTask.Name; }
    }

    protected IUserInfo TriggeringUser { get; private set; }

    public void SupplyTaskInfo(out Guid taskId, out string taskName)
    {
      taskId = Id;
      taskName = Name;
    }

    /// <summary>
    /// Context must be set before Execute or Abort, since both use it without a null check.
    /// </summary>
    public void SetContext(IExecutionContext executionContext)
    {
      Context = executionContext;
      InternalSetContext();
    }

    protected virtual void InternalSetContext()
    {
    }

    public void Execute()
    {
      InternalExecute();
    }

    protected virtual void InternalExecute()
    {
    }

    public void Abort()
    {
      InternalAbort();
    }

    /// <summary>
    /// Reports Aborted; a subclass that reports its own abort state overrides it.
    /// </summary>
    protected virtual void InternalAbort()
    {
      Context.OnTaskStateChange(Id, Context.ExecutionId, TaskExecutionStatus.Aborted, string.Empty);
    }
  }
}
