/*
 * Chooses between a console run, where Main runs directly on the calling thread, and a Windows
 * service run through ServiceBase with a Service built from the original arguments.
 */
using System.Linq;
using System.ServiceProcess;

namespace Scheduler
{
    public class Runner : IRunner
    {
        private readonly IMain _main;

        public Runner(IMain main)
        {
            _main = main;
        }

        public void Run(string[] mainArgs)
        {
            // Arguments are lowercased, unflagged ones are dropped and only the part before '=' is
            // compared, so "/Bootstrap=uninstall" also selects a console run.
            var isConsoleApp = mainArgs.Select(arg => arg.ToLowerInvariant()).Select(arg => Main.Arguments.StripFlagChar(ref arg) ? arg : null).Where(arg => arg != null).Select(arg => arg.Split('=').First())
                .Any(arg => arg == Main.Arguments.STANDALONE || arg == Main.Arguments.DEBUG || arg == Main.Arguments.BOOTSTRAP);

            if (isConsoleApp)
            {
                _main.SetAsStandalone();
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
