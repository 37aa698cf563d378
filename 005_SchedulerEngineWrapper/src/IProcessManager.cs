/*
 * Tracks external programs by Guid handle. Register returns the handle, and its optional
 * processExited callback receives an int and that Guid.
 */
using System;

namespace Scheduler.EngineWrapper
{
    public interface IProcessManager: IDisposable
    {
        Guid Register(string externalProgramPath, string externalProgramParameters, Action<int, Guid> processExited = null);
        void Unregister(Guid handle);
        int GetPID(Guid handle);
        bool HandleExist(Guid handle);
    }
}
