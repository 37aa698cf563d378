/*
 * Process information behind an interface: the running process and the processes found by name.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface ISystemDependencyManager
    {
        Process CurrentProcess { get; }
        IList<Process> GetProcessesByName(string name);
    }
}
