/*
 * Chooses between running the proxy in the console and running it as a Windows service, and passes
 * the arguments to the main object. In console mode it calls it directly. In service mode, Service
 * calls back into RunCore and StopCore when it starts and stops.
 */
using System.Linq;
using System.ServiceProcess;
using Proxy.Core;

namespace Proxy
{
    public class Runner : IRunner
    {
        private readonly IQPSMain _main;

        public Runner(IQPSMain main)
        {
            _main = main;
        }

        /// <summary>
        /// -standalone or -bootstrap runs in the console; otherwise the process is a service.
        /// </summary>
        public void Run(string[] mainArgs)
        {
            // Each argument is lowercased, passed through StripFlagChar (rejected ones are
            // dropped) and cut at the first '='. For example, an argument stripped to
            // "standalone=true" compares as "standalone".
            var isConsoleApp = mainArgs.Select(arg => arg.ToLowerInvariant()).Select(arg => QPSMain.Arguments.StripFlagChar(ref arg) ? arg : null)
                .Where(arg => arg != null).Select(arg => arg.Split('=').First())
                .Any(arg => arg == QPSMain.Arguments.STANDALONE || arg == QPSMain.Arguments.BOOTSTRAP);

            if (isConsoleApp)
            {
                _main.StandaloneMode();
                RunCore(mainArgs);
            }
            else ServiceBase.Run(new ServiceBase[] { new Service(mainArgs) });
        }

        public void RunCore(string[] args)
        {
            _main?.Run(args);
        }

        public void StopCore()
        {
            _main?.Stop();
        }
    }
}
