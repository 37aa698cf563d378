/*
 * Runs a configured external program as a scheduler task. Execute reports Started, builds the
 * arguments, optionally prefixed with a quoted user, and registers the program with the process
 * manager together with the ProcessExited callback. That callback turns the exit code into success
 * or failure on the execution context and then disposes the task, which unregisters the process
 * handle once.
 */
using System;
using System.Globalization;
using Scheduler.EngineWrapper;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Domain.Model;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Scheduler.Slave.Tasks
{
  public class ExternalProgramTask : AbstractTask, IDisposable
  {
    private const string USER_FORMAT = "-qlikuser \"{0}\" {1}";

    private readonly ILogScope _log;
    private readonly IProcessManager _processManager;
    private bool _disposed;
    private Guid _externalProgramProcessHandle;
    private readonly IUserInfo _garvovexUser;
    private Domain.Model.ExternalProgramTask DomainExternalProgramTask
    {
      get { return DomainTask as Domain.Model.ExternalProgramTask; }
    }

    ~ExternalProgramTask()
    {
      Dispose(false);
    }

    public ExternalProgramTask(Domain.Model.ExternalProgramTask externalProgramTask, IUserInfo user, IProcessManager processManager, ILogScope logScope)
      : base(user, externalProgramTask, externalProgramTask.Operational)
    {
      _log = logScope.SubScope(GetType(), taskInfoSupplier: this);
      _processManager = processManager;
      // The user field is null when the domain task has no user, and then the program receives
      // only its configured parameters.
      _garvovexUser = DomainExternalProgramTask.GarvovexUser == null
        ? null
        : new UserInfo(DomainExternalProgramTask.GarvovexUser.UserDirectory, DomainExternalProgramTask.GarvovexUser.UserId);
    }

    protected override void InternalExecute()
    {
      Context.OnTaskStateChange(Id, Context.ExecutionId, TaskExecutionStatus.Started, string.Empty);

      try
      {
        _log.System.Info("Starting external program task");

        // Double quotes in the complete user are escaped so the user stays one quoted token; for
        // example, user a"b with parameters x gives the quoted user a\"b followed by x. With no
        // user and null Parameters, TrimEnd throws and the catch fails the task.
        var arguments = _garvovexUser != null && !_garvovexUser.IsEmpty
          ? string.Format(CultureInfo.InvariantCulture, USER_FORMAT, (_garvovexUser.CompleteUser ?? string.Empty).Replace("\"", "\\\""), DomainExternalProgramTask.Parameters)
          : DomainExternalProgramTask.Parameters;

        // Remove trailing white spaces, no arguments is not an error.
        arguments = arguments.TrimEnd(' ');

        // If anything before this throws, the handle stays Guid.Empty and Dispose skips
        // Unregister.
        _externalProgramProcessHandle = _processManager.Register(DomainExternalProgramTask.Path, arguments, ProcessExited);
      }
      catch (Exception e)
      {
        _log.System.Error("Failed to execute external program.", e);
        Context.OnTaskFailed(e);
      }
    }

    protected override void InternalAbort()
    {
      base.InternalAbort();
      //Abort is not supported by external program tasks
      Context.OnPostbackMessage("Abort is not supported. TaskId:" + this.Id.ToString());
      Context.OnTaskStateChange(this.Id, Context.ExecutionId, TaskExecutionStatus.AbortInitiated, string.Empty);
    }

    private void ProcessExited(int exitCode, Guid handle)
    {
      // Only exit code 0 counts as success; any other code fails the task.
      if (exitCode == 0)
      {
        _log.System.Info(Format.AsInvariant($"ExternalProgramTask completed with exit code {exitCode}"));
        Context.OnTaskSucceeded();
      }
      else
      {
        _log.System.Error(Format.AsInvariant($"ExternalProgramTask failed with exit code {exitCode}"));
        Context.OnTaskFailed(new TaskFailedException(Format.AsInvariant($"ExitCode: {exitCode}")));
      }
      // Disposing after the result is reported unregisters this process's handle.
      Dispose();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The _disposed flag makes Unregister run at most once; the finalizer passes false and
    /// releases nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (_disposed)
      {
        return;
      }

      if (disposing)
      {
        if (_externalProgramProcessHandle != Guid.Empty)
        {
          _processManager.Unregister(_externalProgramProcessHandle);
        }

        _disposed = true;
      }
    }
  }
}
