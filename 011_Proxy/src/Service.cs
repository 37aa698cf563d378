using System;
using System.Linq;
using System.ServiceProcess;
using Autofac;
using Garvovex.Sense.Communication;
using Garvovex.Sense.Logging;
using Garvovex.Sense.Logging.Configuration;

namespace Proxy
{
    public class Service : ServiceBase
    {
        public const string SERVICE_NAME = "GarvovexSenseProxyService";

        private readonly string[] _mainArgs;
        /// <summary>
        /// Static so the instance ServiceBase.Run starts reaches the runner resolved in Main.
        /// </summary>
        private static IRunner _runner;

        public Service(string[] mainArgs)
        {
            ServiceName = SERVICE_NAME;
            CanStop = true;
            AutoLog = true;

            _mainArgs = mainArgs;
        }

        [MTAThread]
        public static void Main(string[] args)
        {
            using (var container = CreateContainer())
            {
                _runner = container.Resolve<IRunner>();
                _runner.Run(args);
            }
        }

        /// <summary>
        /// The framework's and the proxy's registrations (ProxyInjectionModule), and the log manager
        /// made for the proxy's log folder before anything logs.
        /// </summary>
        public static IContainer CreateContainer()
        {
            var container = IoCContainer.CreateContainer(typeof(Service).Assembly, builder => builder.RegisterType<Runner>().As<IRunner>());
            var configurationUtil = container.Resolve<Func<string, IConfigurationUtil>>()("Proxy");
            StaticLogs.LogManager = container.Resolve<Func<IConfigurationUtil, IQSLogManager>>()(configurationUtil);
            return container;
        }

        protected override void OnStart(string[] args)
        {
            _runner.RunCore(_mainArgs.Concat(args ?? new string[0]).ToArray());
        }

        protected override void OnStop()
        {
            _runner.StopCore();
        }
    }
}
