/*
 * Gathers a snapshot of the host for a startup log line. It reads the entry assembly's name and
 * version, the runtime and OS descriptions, and the process id and processor count. The machine
 * name and service user come from an ISystemInfoProvider. ToString joins them into one line.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Garvovex.ServiceUtils.Logging.Serilog.InformationProviders;

namespace Garvovex.ServiceUtils.Logging
{
    /// <summary>
    /// What a service logs about its host when it starts.
    /// </summary>
    public class SystemInfo
    {
        private readonly ISystemInfoProvider _provider = new SystemInfoProvider();

        /// <summary>
        /// Both assembly properties are null when GetEntryAssembly returns null, and ToString then
        /// prints them as empty text.
        /// </summary>
        public string Application => Assembly.GetEntryAssembly()?.GetName().Name;
        public string Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        public string OperatingSystem => RuntimeInformation.OSDescription;
        public string Framework => RuntimeInformation.FrameworkDescription;
        public int ProcessId => Environment.ProcessId;
        public int ProcessorCount => Environment.ProcessorCount;
        public string MachineName => _provider.MachineName;
        public string ServiceUser => _provider.ServiceUser;

        public override string ToString() =>
            $"Application: {Application} {Version}; OS: {OperatingSystem}; Framework: {Framework}; " +
            $"Machine: {MachineName}; User: {ServiceUser}; Process: {ProcessId}; Processors: {ProcessorCount}";
    }
}
