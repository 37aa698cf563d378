/*
 * Starts external programs and tracks each by a generated Guid so it can later be stopped through
 * that handle. Register launches the process, optionally wires an exit callback, and stores it.
 * Unregister removes a process and kills it if it is still running, and Dispose kills every
 * tracked process. The dictionary is guarded by locking on itself, and KillProcess logs and
 * swallows any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.EngineWrapper
{
    public class ProcessManager : IProcessManager
    {
        private readonly IMetrics _metrics;
        private readonly ILogScope _log;
        private readonly Dictionary<Guid, Process> _processes;

        public ProcessManager(IMetrics metrics, ILogScope logScope)
        {
            _metrics = metrics;
            _log = logScope.SubScope(GetType());
            _processes = new Dictionary<Guid, Process>();
        }

        public Guid Register(string externalProgramPath, string externalProgramParameters, Action<int, Guid> processExited = null)
        {
            var handle = Guid.NewGuid();

            // Process.Start returns null when no new process was started; that case becomes an
            // exception, so no handle is issued for it.
            var process = Process.Start(externalProgramPath, externalProgramParameters);

            if (process == null)
            {
                throw new NullReferenceException("Process start returned null");
            }

            if (processExited != null)
            {
                // Exited fires only with EnableRaisingEvents set; the callback receives the exit
                // code and the Guid handle.
                process.EnableRaisingEvents = true;
                process.Exited += (sender, args) => processExited(process.ExitCode, handle);
            }
            lock (_processes)
            {
                _processes.Add(handle, process);
            }

            _log.System.Info($"Started new process '{process.StartInfo.FileName}' with PID:{process.Id}".AsInvariant());
            _metrics.ProcessStarted();
            return handle;
        }

        public void Unregister(Guid handle)
        {
            Process process;
            lock (_processes)
            {
                // An unknown or already removed handle is ignored, and no stopped metric is
                // recorded.
                if (!_processes.ContainsKey(handle))
                    return;

                process = _processes[handle];
                _log.System.Info($"Stopping process '{_processes[handle].StartInfo.FileName}' with PID:{_processes[handle].Id}".AsInvariant());

                _processes.Remove(handle);
            }
            // Killing happens after the lock is released, so a slow kill does not hold up other
            // registrations.
            KillProcess(process);
            _metrics.ProcessStopped();
        }

        public bool HandleExist(Guid handle)
        {
            return _processes.ContainsKey(handle);
        }

        public int GetPID(Guid handle)
        {
            if (!_processes.ContainsKey(handle))
                throw new ArgumentException("No process exist with given handle", nameof(handle));
            return _processes[handle].Id;
        }

        private void KillProcess(Process process)
        {
            try
            {
                if (process == null)
                    return;

                // Events are switched off first so that a deliberate kill does not trigger the
                // processExited callback.
                process.EnableRaisingEvents = false;
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.Close();
            }
            catch
            {
                _log.System.Info($"Failed killing process '{process?.ProcessName}' with PID:{process?.Id}".AsInvariant());
            }
        }

        #region IDisposable

        private bool _disposed;

        ~ProcessManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Only the explicit Dispose path touches the dictionary and sets _disposed; the
            // finalizer path does nothing.
            if (disposing)
            {
                lock (_processes)
                {
                    // copy all Process references into a separate variable
                    // to prevent the "collection was modified" exception in the foreach loop
                    var allProcesses = new Process[_processes.Values.Count];
                    _processes.Values.CopyTo(allProcesses, 0);
                    // Cleared before killing so the manager holds no references; each kill still
                    // runs under the lock.
                    _processes.Clear();
                    foreach (var process in allProcesses)
                    {
                        KillProcess(process);
                    }
                }
                _disposed = true;
            }
        }
        #endregion
    }
}
