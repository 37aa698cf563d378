using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Autofac;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication;
using Garvovex.Sense.Logging;
using Garvovex.Sense.Logging.Configuration;
using Scheduler.Application;
using Scheduler.Bootstrap;
using Scheduler.Monitoring.Metrics;

namespace Scheduler
{
    internal class Service : ServiceBase
    {
        public const string SERVICE_NAME = "GarvovexSenseSchedulerService";

        private readonly string[] _mainArgs;
        /// <summary>
        /// Static so the instances created by ServiceBase.Run can reach the runner resolved in
        /// Main.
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
            // A handled boot argument ends the process without building the container.
            if (Booter.Handle(args)) return;

            using (var scope = IoCContainer.CreateContainer(builder =>
            {
                builder.RegisterType<SchedulerLogEntityManagerWorker>().As<ILogEntityManagerWorker>().SingleInstance();
                builder.RegisterType<ServiceCoordinator>().As<IServiceCoordinator>().SingleInstance();
                builder.RegisterType<BootstrapHandler>().As<IBootstrapHandler>().SingleInstance();
                builder.RegisterType<Application.Application>().As<IApplication>();
                builder.RegisterType<Runner>().As<IRunner>();
                builder.RegisterType<Main>().As<IMain>();
            }))
            {
                var configurationUtilProvider = scope.Resolve<Func<string, IConfigurationUtil>>();
                // The log manager is created from the scheduler configuration before the runner is
                // resolved, so logging is available to Main.
                scope.Resolve<Func<IConfigurationUtil, IQSLogManager>>()(
                    configurationUtilProvider(Garvovex.Sense.Communication.Communication.GarvovexSenseService.Scheduler.ToString()));

                _runner = scope.Resolve<IRunner>();
                _runner.Run(args);
            }
        }

        protected override void OnStart(string[] args)
        {
            // The process arguments come first, followed by any start parameters; null start
            // parameters become empty.
            _runner.RunCore(_mainArgs.Concat(args ?? new string[0]).ToArray());
        }

        protected override void OnStop()
        {
            _runner.StopCore();

            // if a long running operation cannot be aborted cleanly the service would end rudely
            // this is especially needed on restart of the service where it waits for the previous instance to end
            // please note that this is a workaround, it would be better to fix the root cause
            Thread.Sleep(3000);
        }
    }
}
