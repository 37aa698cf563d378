using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
using Newtonsoft.Json.Linq;
using Scheduler.Application;
using Scheduler.Bootstrap;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Master.Executor;
using Scheduler.Master.Info;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>
    /// The repository and engine stand-ins (stubs/RepositoryService seeded with seed-scheduler.json,
    /// stubs/Engine; processes on their own ports) and the scheduler started as Service.Main starts it,
    /// `-standalone`, talking to them. The stand-in refuses every licence, so tasks the tests name in
    /// <see cref="BehindLicenceCheck"/> begin past the master's licence check; every other task meets it.
    /// </summary>
    public sealed class MasterFixture : IDisposable
    {
        public const int RepositoryPort = 14343;
        public const int EnginePort = 14848;
        private readonly Process _repository;
        private readonly Process _engine;
        private readonly IContainer _container;
        private readonly IRunner _runner;
        /// <summary>
        /// A new GUID per fixture keeps each run's logs and data apart.
        /// </summary>
        private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "scheduler-master-tests-" + Guid.NewGuid().ToString("N"));

        public MasterFixture()
        {
            // Set for the whole test process before the container is built, so the scheduler
            // writes under _dataFolder, which Log reads.
            Environment.SetEnvironmentVariable("GARVOVEX_SENSE_PROGRAMDATA", _dataFolder);
            // Walks up from the test binaries' folder until the stubs/RepositoryService folder
            // appears.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "RepositoryService"))) root = Path.GetDirectoryName(root);
            var seed = Path.Combine(root, "stubs", "RepositoryService", "seed-scheduler.json");
            _repository = StandIn(root, "RepositoryService", $"--seed \"{seed}\" --port {RepositoryPort}");
            _engine = StandIn(root, "Engine", $"--seed \"{seed}\" --port {EnginePort} --reloadSeconds 3");
            // A failed start ends the test host (Environment.Exit) without disposing the fixture.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => StopStandIns();
            try
            {
                _runner = Start(out _container);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>A stand-in of stubs/ as a process, built with the tests (bin/CONFIGURATION/net10.0).</summary>
        private static Process StandIn(string root, string name, string arguments)
        {
            var dll = Directory.GetFiles(Path.Combine(root, "stubs", name, "bin"), name + ".dll", SearchOption.AllDirectories)
                .Where(f => f.Contains("net10.0")).OrderByDescending(File.GetLastWriteTimeUtc).First();
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Draining both redirected streams keeps the child from blocking on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private IRunner Start(out IContainer container)
        {
            WaitFor(() => Repository("GET", "about").Status == 200, "The repository stand-in did not start");
            // The node's engine is the engine stand-in of the tests.
            Assert.Equal(200, Repository("PUT", "engineservice/a0000000-0000-4000-8000-000000000004",
                new JObject { ["settings"] = new JObject { ["id"] = "a0000000-0000-4000-8000-000000000014", ["modifiedByUserName"] = "INTERNAL\\sa_repository", ["listenerPorts"] = new JArray(EnginePort) } }).Status);

            var program = typeof(Runner).Assembly;
            var built = container = IoCContainer.CreateContainer(program, builder =>
            {
                // These registrations are added to the scheduler's own container setup.
                // Scheduler.Application.SchedulerLogEntityManagerWorker and Scheduler.Main are
                // looked up by name in the scheduler assembly.
                builder.RegisterType(program.GetType("Scheduler.Application.SchedulerLogEntityManagerWorker")).As<ILogEntityManagerWorker>().SingleInstance();
                builder.RegisterType<ServiceCoordinator>().As<IServiceCoordinator>().SingleInstance();
                builder.RegisterType<BootstrapHandler>().As<IBootstrapHandler>().SingleInstance();
                builder.RegisterType<Application.Application>().As<IApplication>();
                builder.RegisterType<Runner>().As<IRunner>();
                builder.RegisterType(program.GetType("Scheduler.Main")).As<IMain>();
                builder.RegisterType<RepositoryConnection>().As<IRepositoryConnection>()
                    .WithParameter("repositoryUri", new Uri($"https://localhost:{RepositoryPort}/qrs")).SingleInstance();
                // The master's ExecutionManager is one shared instance. Anything asking for
                // IExecutionManager gets the wrapper around that same instance, and the wrapper
                // shares the live TasksBehindLicenceCheck dictionary, so ids added later take
                // effect at once.
                builder.RegisterType<ExecutionManager>().AsSelf().SingleInstance();
                builder.Register(c => new BehindLicenceCheck(c.Resolve<ExecutionManager>(), TasksBehindLicenceCheck)).As<IExecutionManager>().SingleInstance();
            });
            var configurationUtilProvider = built.Resolve<Func<string, IConfigurationUtil>>();
            // Creates the log manager from the "Scheduler" configuration before the runner is
            // resolved.
            built.Resolve<Func<IConfigurationUtil, IQSLogManager>>()(configurationUtilProvider("Scheduler"));
            var runner = built.Resolve<IRunner>();
            // Run blocks for the scheduler's lifetime, so it gets a background thread that does
            // not keep the test host alive.
            new Thread(() => runner.Run(new[] { "-standalone" })) { IsBackground = true }.Start();
            // The monitor endpoint on port 5252 lists slaves; startup counts as begun once one
            // reports isAlive true.
            WaitFor(() => Call("GET", "http://localhost:5252/monitor/slaves").Body.Contains("\"isAlive\":true"), "The scheduler did not start");
            // Near the end of the master's start: the seed's time trigger has its next run written back.
            WaitFor(() => !Repository("GET", "schemaeventoperational/f0000000-0000-4000-8000-000000000011").Body.Contains("\"nextExecution\":\"1753"),
                "The master did not start");
            // A further fixed 2 s pause before the first test runs.
            Thread.Sleep(2000);
            return runner;
        }

        /// <summary>Ids of the tasks whose starts begin past the licence check.</summary>
        public ConcurrentDictionary<Guid, bool> TasksBehindLicenceCheck { get; } = new ConcurrentDictionary<Guid, bool>();

        public T Resolve<T>() => _container.Resolve<T>();

        /// <summary>What the scheduler has written so far to a facility's log file.</summary>
        public string Log(string facility)
        {
            // FileShare.ReadWrite lets the file be read while the scheduler still has it open for
            // writing. The file is Log/Scheduler/<facility>.txt under _dataFolder, and opening it
            // throws if nothing has been written yet.
            using (var file = new FileStream(Path.Combine(_dataFolder, "Log", "Scheduler", facility + ".txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(file))
            {
                return reader.ReadToEnd();
            }
        }

        public (int Status, string Body) Repository(string method, string path, JToken body = null) =>
            Call(method, $"https://localhost:{RepositoryPort}/qrs/{path}", body?.ToString());

        /// <summary>Adds an entity to the repository stand-in (which notifies the scheduler) and returns it.</summary>
        public JObject Add(string type, JObject entity)
        {
            var answer = Repository("POST", type, entity);
            Assert.Equal(201, answer.Status);
            return JObject.Parse(answer.Body);
        }

        /// <summary>An enabled external program task with its operational record.</summary>
        public Guid AddProgramTask(string name, string path, string parameters, int maxRetries = 0, bool behindLicenceCheck = true)
        {
            // The operational record is created first, so the task can refer to it by id.
            var operational = Add("externalprogramtaskoperational", new JObject());
            var task = Add("externalprogramtask", new JObject
            {
                ["name"] = name, ["taskType"] = 1, ["enabled"] = true, ["taskSessionTimeout"] = 10, ["maxRetries"] = maxRetries,
                ["path"] = path, ["parameters"] = parameters, ["operational"] = new JObject { ["id"] = operational["id"] },
                ["customProperties"] = new JArray(), ["tags"] = new JArray()
            });
            var id = (Guid)task["id"];
            // Tasks are placed past the licence check by default; pass false to have the master's
            // own eligibility check run.
            if (behindLicenceCheck) TasksBehindLicenceCheck[id] = true;
            return id;
        }

        /// <summary>The execution results of a task, waited for until one meets the condition.</summary>
        public List<JObject> WaitForResults(Guid taskId, Func<JObject, bool> condition, int seconds = 40)
        {
            List<JObject> results = null;
            Func<bool> found = () =>
            {
                // Each poll fetches all results for the task through the filter. The last list
                // fetched is kept, for the return value and the timeout message.
                results = JArray.Parse(Repository("GET", "executionresult/full?filter=" + Uri.EscapeDataString($"taskID eq {taskId}")).Body).Cast<JObject>().ToList();
                return results.Any(condition);
            };
            try
            {
                // The empty message is never shown: the timeout is replaced below by one that
                // lists the results last seen.
                WaitFor(found, "", seconds);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException($"No such execution result of task {taskId} in {new JArray(results)}");
            }
            return results;
        }

        /// <summary>
        /// Same polling as in the proxy tests, but every 300 ms with a default limit of 60 s; only
        /// WebException counts as not ready.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string failure, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                try
                {
                    if (condition()) return;
                }
                catch (WebException)
                {
                }
                Thread.Sleep(300);
            }
            throw new TimeoutException(failure);
        }

        /// <summary>
        /// Returns the status and body for error statuses too, taking the answer from the
        /// WebException. Failures with no HTTP answer still throw, and unlike the proxy helper this
        /// one follows redirects.
        /// </summary>
        public static (int Status, string Body) Call(string method, string url, string body = null, int timeout = 30000)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = timeout;
            // Accepts whatever certificate the local servers present.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            if (method != "GET")
            {
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse failed)
            {
                response = failed;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return ((int)response.StatusCode, reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Runs from Dispose and again on ProcessExit. An exited process is skipped, and the
        /// InvalidOperationException a process with no live handle throws is ignored.
        /// </summary>
        private void StopStandIns()
        {
            foreach (var process in new[] { _repository, _engine })
            {
                try
                {
                    if (!process.HasExited) process.Kill();
                    process.WaitForExit(10000);
                }
                catch (InvalidOperationException)
                {
                    // already stopped and disposed
                }
            }
        }

        public void Dispose()
        {
            try
            {
                _runner?.StopCore();
                _container?.Dispose();
            }
            finally
            {
                StopStandIns();
                try
                {
                    Directory.Delete(_dataFolder, true);
                }
                catch (IOException)
                {
                    // a log file still open is left behind in the temporary folder
                }
            }
        }
    }

    /// <summary>
    /// The master's execution manager, with the eligibility check (licence, master present) left out for
    /// the tasks the tests name: their starts begin past the licence check. Everything else is the master's own.
    /// </summary>
    public sealed class BehindLicenceCheck : IExecutionManager
    {
        /// <summary>
        /// The master's own execution manager; every call except the eligibility check is passed
        /// straight to it.
        /// </summary>
        private readonly IExecutionManager _inner;
        /// <summary>
        /// The dictionary is shared with MasterFixture, so tasks the fixture adds after startup are
        /// seen here.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool> _tasks;

        public BehindLicenceCheck(IExecutionManager inner, ConcurrentDictionary<Guid, bool> tasks)
        {
            _inner = inner;
            _tasks = tasks;
        }

        /// <summary>
        /// A controller that is a task with a listed id gets an already completed task, skipping
        /// the check; any other controller goes to the master's own check.
        /// </summary>
        public System.Threading.Tasks.Task VerifyExecutionElegibility(IExecutionController controller) =>
            controller is Master.Task.ITask task && _tasks.ContainsKey(task.Id)
                ? System.Threading.Tasks.Task.FromResult(0)
                : _inner.VerifyExecutionElegibility(controller);

        public void ActivateEventListening() => _inner.ActivateEventListening();
        public void ActivateEventProcessing() => _inner.ActivateEventProcessing();
        public void Deactivate() => _inner.Deactivate();
        public List<IExecutor> GetAllExecutors() => _inner.GetAllExecutors();
        public System.Threading.Tasks.Task<IExecution> CreateNewExecution(TaskInfo taskInfo, IExecutionController controller) => _inner.CreateNewExecution(taskInfo, controller);
        public void ExecutionStateChanged(Guid taskId, Guid executionId, Domain.Model.TaskExecutionStatus newState, string message) => _inner.ExecutionStateChanged(taskId, executionId, newState, message);
        public void ExecutionMessageReceived(Guid taskId, Guid executionId, string message) => _inner.ExecutionMessageReceived(taskId, executionId, message);
        public void ExecutionScriptLogArchived(Guid taskId, Guid executionId, Domain.Model.ArchivedScriptLog archivedScriptLog) => _inner.ExecutionScriptLogArchived(taskId, executionId, archivedScriptLog);
    }

    /// <summary>Runs alone, after the collections that run in parallel: the scheduler's ports are fixed.</summary>
    [CollectionDefinition("master", DisableParallelization = true)]
    public class MasterCollection : ICollectionFixture<MasterFixture>
    {
    }
}
