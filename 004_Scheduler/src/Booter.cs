/*
 * Handles a first command-line argument of the form @boot[service:task/task,...]. It stops,
 * uninstalls, installs or starts the Windows service named Service.SERVICE_NAME instead of running
 * the scheduler. Handle parses the bracketed sections into a ServiceTasks flag set and passes it,
 * with the remaining arguments, to the nested Service class, which runs the tasks in flag order.
 * Install and Uninstall drive this assembly's installers through AssemblyInstaller and share the
 * installer state through an .InstallState file beside the assembly. Start and Stop poll the
 * service controller until the target status is reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceProcess;
using System.Threading;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Scheduler
{
    internal static class Booter
    {
        /// <summary>
        /// Each task is a distinct bit so several can be combined in one request, and the bit
        /// values also fix the order in which Service.Handle runs them.
        /// </summary>
        [Flags]
        private enum ServiceTasks
        {
            None = 0,
            Stop = 1,
            Uninstall = 1 << 1,
            Install = 1 << 2,
            Start = 1 << 3
        }

        private const string BOOT_ARGUMENT_KEY = "@boot";
        private const string SERVICE_SECTION_KEY = "service";

        // <summary>
        // Boots the service into the supplied configuration.
        // @Boot[Service:Stop/Unistall]
        // </summary>
        public static bool Handle(string[] args)
        {
            // Only the first argument is examined, by case-insensitive prefix, so a boot request
            // in any other position is ignored and false lets the caller continue with a normal
            // run.
            if (args.Length < 1 || !args[0].StartsWith(BOOT_ARGUMENT_KEY, StringComparison.InvariantCultureIgnoreCase)) return false;

            var fullBootArgument = args[0];
            // Only this local parameter is reassigned, so the caller's array still holds the boot
            // argument; the remaining arguments become service start parameters for the Start
            // task.
            args = args.Skip(1).ToArray();

            // Requires '[' right after the key, ']' as the last character and at least one
            // character after '['; "@boot[service:start]" (20 chars) passes, while "@boot" or
            // "@boot[" is rejected here.
            if (fullBootArgument.Length <= BOOT_ARGUMENT_KEY.Length + 1 || fullBootArgument[BOOT_ARGUMENT_KEY.Length] != '[' || fullBootArgument[fullBootArgument.Length - 1] != ']')
                return false;

            var serviceTasks = ServiceTasks.None;

            // The text between the brackets is lowercased and split on commas; for
            // "@boot[service:start]" Substring(6, 20 - 7) yields "service:start".
            foreach (var section in fullBootArgument.Substring(BOOT_ARGUMENT_KEY.Length + 1, fullBootArgument.Length - BOOT_ARGUMENT_KEY.Length - 2).ToLowerInvariant().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var sectionDefinition = section.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

                // Only the service section is acted on; sections with another name or without a
                // task list after the colon are skipped. Tasks are split on '/', parsed
                // case-insensitively against ServiceTasks, and unknown names are ignored.
                if (sectionDefinition[0] == SERVICE_SECTION_KEY && sectionDefinition.Length >= 2)
                    foreach (var task in sectionDefinition[1].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                        if (Enum.TryParse(task, true, out ServiceTasks parsed))
                            serviceTasks |= parsed;
            }

            // If nothing was recognised, as with "@boot[service:restart]", Handle returns false
            // and the caller proceeds as if no boot argument had been given.
            if (serviceTasks == ServiceTasks.None) return false;

            Service.Handle(serviceTasks, args);
            return true;
        }

        private static class Service
        {
            public static void Handle(ServiceTasks serviceTasks, string[] args)
            {
                // Sorting by numeric flag value makes the switch see Stop (1), Uninstall (2),
                // Install (4) and Start (8) in that order, whatever order they were written in, so
                // "start/stop" stops first and then starts.
                foreach (var serviceTask in serviceTasks.AsList().OrderBy(x => (int)x).ToArray())
                    switch (serviceTask)
                    {
                        case ServiceTasks.Stop:
                            Stop();
                            break;
                        case ServiceTasks.Uninstall:
                            Uninstall();
                            break;
                        case ServiceTasks.Install:
                            Install();
                            break;
                        case ServiceTasks.Start:
                            // Arguments ending in "standalone", such as "-standalone" or
                            // "/standalone", are dropped before the rest are forwarded as service
                            // start parameters.
                            Start(args.Where(x => !x.EndsWith("standalone", StringComparison.InvariantCultureIgnoreCase)).ToArray());
                            break;
                    }
            }

            private static void Start(string[] args)
            {
                var serviceController = ServiceController.GetServices().FirstOrDefault(sc => sc.ServiceName == global::Scheduler.Service.SERVICE_NAME);
                // Does nothing unless the service is registered and fully Stopped, so a running or
                // pending service is left alone.
                if (serviceController == null || serviceController.Status != ServiceControllerStatus.Stopped) return;

                serviceController.Start(args);
                WaitForServiceStatus(serviceController, ServiceControllerStatus.Running);
            }

            private static void Stop()
            {
                var serviceController = ServiceController.GetServices().FirstOrDefault(sc => sc.ServiceName == global::Scheduler.Service.SERVICE_NAME);
                // Only a Running service is stopped; a pending or absent one is left as it is.
                if (serviceController == null || serviceController.Status != ServiceControllerStatus.Running) return;

                serviceController.Stop();
                WaitForServiceStatus(serviceController, ServiceControllerStatus.Stopped);
            }

            private static void Install()
            {
                var serviceController = ServiceController.GetServices().FirstOrDefault(sc => sc.ServiceName == global::Scheduler.Service.SERVICE_NAME);
                // An already registered service makes the install request a no-op.
                if (serviceController != null) return;

                // AssemblyInstaller runs the installers in this executable that are marked
                // RunInstaller(true), here QSSServiceInstaller.
                using (var serviceInstaller = new AssemblyInstaller(Assembly.GetExecutingAssembly(), null))
                {
                    serviceInstaller.UseNewContext = true;
                    // The same state dictionary passes through Install, Commit and, on failure,
                    // Rollback, and is then persisted for Uninstall.
                    var savedState = new Hashtable();

                    try
                    {
                        serviceInstaller.Install(savedState);
                        serviceInstaller.Commit(savedState);

                        var serializer = new DataContractSerializer(typeof(IDictionary));
                        // Written only after Commit succeeds; Uninstall reads this file back with
                        // a serializer of the same type.
                        using (var fileStream = File.Create(GetServiceInstallerSavedStateFileName()))
                            serializer.WriteObject(fileStream, savedState);
                    }
                    catch
                    {
                        // Any failure, including a failure to write the state file, triggers a
                        // rollback. Errors from the rollback are swallowed and the install failure
                        // is not rethrown.
                        try
                        {
                            serviceInstaller.Rollback(savedState);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            private static void Uninstall()
            {
                var serviceController = ServiceController.GetServices().FirstOrDefault(sc => sc.ServiceName == global::Scheduler.Service.SERVICE_NAME);
                if (serviceController == null) return;

                IDictionary savedState = null;

                var installStateFile = GetServiceInstallerSavedStateFileName();
                // Without a state file, null is passed as the saved state to Uninstall.
                if (File.Exists(installStateFile))
                {
                    var serializer = new DataContractSerializer(typeof(IDictionary));
                    using (var fileStream = File.OpenRead(installStateFile))
                        savedState = (IDictionary)serializer.ReadObject(fileStream);
                }

                using (var serviceInstaller = new AssemblyInstaller(Assembly.GetExecutingAssembly(), null))
                {
                    serviceInstaller.UseNewContext = true;

                    // Uninstall errors are swallowed, so a failed uninstall returns normally.
                    try
                    {
                        serviceInstaller.Uninstall(savedState);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Polls every 100 ms and calls Refresh because the controller's Status is a cached
            /// value. There is no timeout, so the call blocks until the status is reached.
            /// </summary>
            private static void WaitForServiceStatus(ServiceController serviceController, ServiceControllerStatus status)
            {
                while (serviceController.Status != status)
                {
                    Thread.Sleep(100);
                    serviceController.Refresh();
                }
            }

            private static string GetServiceInstallerSavedStateFileName()
            {
                var serviceAssembly = Assembly.GetExecutingAssembly();
                // For an executing assembly Scheduler.exe this gives Scheduler.InstallState in the
                // same directory, which Install and Uninstall both use.
                return Path.Combine(Path.GetDirectoryName(serviceAssembly.Location), Path.GetFileNameWithoutExtension(serviceAssembly.Location) + ".InstallState");
            }
        }
    }

    /// <summary>
    /// RunInstaller(true) lets AssemblyInstaller discover this class. The service name comes from
    /// Service.SERVICE_NAME, so it matches the name the boot tasks look up.
    /// </summary>
    [RunInstaller(true)]
    public class QSSServiceInstaller : Installer
    {
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This class is only used for installation, process will be terminated afterwards")]
        public QSSServiceInstaller()
        {
            var process = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem,
                Username = $@"{Environment.UserDomainName}\{Environment.UserName}",
                Password = null
            };

            var service = new ServiceInstaller
            {
                DisplayName = "Garvovex Sense Scheduler Service",
                ServiceName = Service.SERVICE_NAME,
                StartType = ServiceStartMode.Automatic
            };

            Installers.AddRange(new Installer[] { process, service });
        }
    }
}
