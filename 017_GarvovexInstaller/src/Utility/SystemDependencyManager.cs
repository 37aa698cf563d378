/*
 * Exposes the System.Diagnostics.Process lookups through ISystemDependencyManager; CurrentProcess
 * gets a new Process object on each read, and GetProcessesByName returns an empty list when no
 * process has that name.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility
{
    /// <summary>The machine's process list.</summary>
    public class SystemDependencyManager : ISystemDependencyManager
    {
        public Process CurrentProcess
        {
            get { return Process.GetCurrentProcess(); }
        }

        public IList<Process> GetProcessesByName(string name)
        {
            return Process.GetProcessesByName(name);
        }
    }
}
