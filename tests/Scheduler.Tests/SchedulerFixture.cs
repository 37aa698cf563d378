using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Autofac;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication;
using Garvovex.Sense.Logging;
using Garvovex.Sense.Logging.Configuration;
using Scheduler.Application;
using Scheduler.Bootstrap;
using Scheduler.Communication.Wrapper.Repository;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>
    /// Starts the scheduler in console mode the way Service.Main does (same container, same registrations,
    /// Runner.Run with the command line), against the test repository, and stops it at the end.
    /// </summary>
    public sealed class SchedulerFixture : IDisposable
    {
        public static readonly string[] Arguments = { "-standalone", "/trace=Tasks,EntityEvents", "/record", "/apilogcontext" };

        private readonly IContainer _container;
        private readonly IRunner _runner;

        public SchedulerFixture()
        {
            Environment.SetEnvironmentVariable("GARVOVEX_SENSE_PROGRAMDATA", DataFolder);
            Repository = new RepositoryFixture();
            Engine = new EngineFixture();
            var program = typeof(Runner).Assembly;
            _container = IoCContainer.CreateContainer(program, builder =>
            {
                builder.RegisterType(program.GetType("Scheduler.Application.SchedulerLogEntityManagerWorker")).As<ILogEntityManagerWorker>().SingleInstance();
                builder.RegisterType<ServiceCoordinator>().As<IServiceCoordinator>().SingleInstance();
                builder.RegisterType<BootstrapHandler>().As<IBootstrapHandler>().SingleInstance();
                builder.RegisterType<Application.Application>().As<IApplication>();
                builder.RegisterType<Runner>().As<IRunner>();
                builder.RegisterType(program.GetType("Scheduler.Main")).As<IMain>();
                // The one change from Service.Main: the repository of the tests, not the one on 4242.
                builder.RegisterType<RepositoryConnection>().As<IRepositoryConnection>()
                    .WithParameter("repositoryUri", RepositoryFixture.Uri).SingleInstance();
            });
            var configurationUtilProvider = _container.Resolve<Func<string, IConfigurationUtil>>();
            _container.Resolve<Func<IConfigurationUtil, IQSLogManager>>()(configurationUtilProvider("Scheduler"));
            _runner = _container.Resolve<IRunner>();
            new Thread(() => _runner.Run(Arguments)) { IsBackground = true }.Start();

            // Up when the slave has reported alive to the master, i.e. both roles are active.
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                try
                {
                    if (Call("GET", 5252, "/monitor/slaves").Body.Contains("\"isAlive\":true")) return;
                }
                catch (WebException)
                {
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("The scheduler did not start");
        }

        /// <summary>Logs and data of the scheduler under test.</summary>
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "scheduler-tests-" + Guid.NewGuid().ToString("N"));

        public RepositoryFixture Repository { get; }

        public EngineFixture Engine { get; }

        public T Resolve<T>() => _container.Resolve<T>();

        /// <summary>One HTTP(S) call to the scheduler on this machine; 5050 and 5151 speak HTTPS with the self-made certificate.</summary>
        public static (int Status, string Body) Call(string method, int port, string path, string body = null)
        {
            var scheme = port == 5252 ? "http" : "https";
            return MasterFixture.Call(method, $"{scheme}://localhost:{port}{path}", body, 20000);
        }

        public void Dispose()
        {
            _runner.StopCore();
            _container.Dispose();
            Repository.Dispose();
            Engine.Dispose();
            try
            {
                Directory.Delete(DataFolder, true);
            }
            catch (IOException)
            {
                // a log file still open is left behind in the temporary folder
            }
        }
    }

    [CollectionDefinition("scheduler")]
    public class SchedulerCollection : ICollectionFixture<SchedulerFixture>
    {
    }
}
