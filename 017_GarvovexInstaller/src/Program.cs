/*
 * Entry point for the installer process. It first hooks assembly resolution so dependencies can be
 * loaded from resources embedded in this executable. It then sets a default logger, wires a
 * message manager to three handlers, and runs an InstallRunner. The exit event starts signalled,
 * so a run without a UI returns at once, while UiInstall resets it and UiFinished sets it again,
 * holding the exit until the UI closes. UiCancelled ends the process immediately with code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Garvovex.Installer.Utility;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.Messaging;

namespace Garvovex.Installer
{
    public class Program
    {
        /// <summary>
        /// Gate between the runner's result and process exit; the UI events set and reset it.
        /// </summary>
        private static ManualResetEvent _readyToExitResetEvent;

        public static int Main(string[] args)
        {
            Initialize();
            return Run(args);
        }

        /// <summary>
        /// The resolver must be registered before Run touches types whose assemblies exist only as
        /// embedded resources.
        /// </summary>
        private static void Initialize()
        {
            //use assembly loader
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        private static int Run(string[] args)
        {
            // Default logger in place before InstallRunner.Initialize, which may replace it with a
            // file logger at the command-line path.
            Logger.SetLogger(new HybridLogger());
            _readyToExitResetEvent = new ManualResetEvent(true);
            
            var messageManager = new MessageManager();
            messageManager.UiCancelledReceived += HandleUiCancelled;
            messageManager.UiInstallReceived += HandleUiInstall;
            messageManager.UiFinishedReceived += HandleUiFinished;

            var installRunner = new InstallRunner(messageManager);
            installRunner.Initialize(args);
            int exitcode = installRunner.Run();
           
            // Blocks only while a launched UI has not finished; the exit code is already decided
            // here.
            _readyToExitResetEvent.WaitOne();
            Logger.AppendToLog(string.Format("Exit code: {0}",exitcode));
            return exitcode;
        }

        private static void HandleUiFinished(object sender, EventArgs e)
        {
            _readyToExitResetEvent.Set();
        }

        private static void HandleUiInstall(object sender, EventArgs e)
        {
            _readyToExitResetEvent.Reset();
        }

        private static void HandleUiCancelled(object sender, EventArgs e)
        {
            // Exit application.
            Logger.AppendToLog("Installation cancelled by user");
            Environment.Exit(1);
        }

        
        /// <summary>
        /// For a request named "X" the handler picks the first resource whose name ends with
        /// "X.dll" and loads it from the stream's bytes. Returning null, when there is no match, no
        /// stream, or an IO or image-format error, leaves the load to fail as it normally would.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs e)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();

            var assemblyName = new AssemblyName(e.Name);

            var dllName = assemblyName.Name + ".dll";

            var resources = thisAssembly.GetManifestResourceNames().Where(s => s.EndsWith(dllName));

            if (resources.Any())
            {
                var resourceName = resources.First();

                using (Stream stream = thisAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) 
                        return null;

                    var block = new byte[stream.Length];

                    try
                    {
                        stream.Read(block, 0, block.Length);
                        return Assembly.Load(block);
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                    catch (BadImageFormatException)
                    {
                        return null;
                    }
                }
            }

            return null;
        }
    }
}
