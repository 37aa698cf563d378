using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Garvovex.Sense.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>
    /// The engine stand-in on 14757 (the tests point the test repository's engine service at it) and the repository
    /// stand-in on 4242 (the central repository the user sync task calls), started as processes from
    /// their build output and stopped at the end.
    /// </summary>
    public sealed class StandInProcesses : IDisposable
    {
        public const string UserDirectoryId = "b0000000-0000-4000-8000-000000000002";
        public const int EnginePort = 14757;

        private readonly Process _engine;
        private readonly Process _repository;

        public StandInProcesses()
        {
            Folder = Path.Combine(Path.GetTempPath(), "slave-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Walks up from the output folder to the one that holds stubs/Engine/Engine.csproj.
            // Trimming the separator makes each step go up one level instead of only dropping the
            // trailing separator.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "Engine", "Engine.csproj"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            // 4242 is fixed (the central repository of the user sync task); other tests' repository stand-ins
            // may hold it for a while.
            var watch = Stopwatch.StartNew();
            // Polls the active TCP listeners every 500 ms for up to five minutes before giving up.
            while (System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == 4242))
            {
                if (watch.Elapsed > TimeSpan.FromMinutes(5)) throw new TimeoutException("Port 4242 is taken");
                Thread.Sleep(500);
            }
            // The engine's console lines go into EngineOutput, where the stop test watches for the
            // reload to start.
            _engine = Start(EngineOutput, Path.Combine(root, "stubs", "Engine", "bin", configuration, "net10.0", "Engine.dll"),
                $"--port {EnginePort} --reloadSeconds 4 --scriptLogFolder \"{ScriptLogFolder}\" --appFolder \"{Path.Combine(Folder, "Apps")}\"");
            _repository = Start(new ConcurrentQueue<string>(), Path.Combine(root, "stubs", "RepositoryService", "bin", configuration, "net10.0", "RepositoryService.dll"),
                $"--port 4242 --seed \"{Path.Combine(root, "stubs", "RepositoryService", "seed-scheduler.json")}\" --syncDelaySeconds 1");
            // A test host that ends without disposing the fixtures still stops them.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
            WaitFor($"http://localhost:{EnginePort}/");
            WaitFor("https://localhost:4242/qrs/about");
        }

        public string Folder { get; }

        /// <summary>Set by the tests once they have pointed the scheduler at this engine; run at the end.</summary>
        public Action Restore { get; set; }

        /// <summary>
        /// The stop test looks here for the script log named after the app id.
        /// </summary>
        public string ScriptLogFolder => Path.Combine(Folder, "ScriptLogs");

        /// <summary>What the engine stand-in writes to its console.</summary>
        public ConcurrentQueue<string> EngineOutput { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Both output streams are read asynchronously, so neither child blocks on a full pipe.
        /// Error lines are read but dropped.
        /// </summary>
        private static Process Start(ConcurrentQueue<string> output, string dll, string arguments)
        {
            // Arguments are passed as one string, so the dll path is quoted here and the callers
            // quote their folder paths.
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) output.Enqueue(e.Data); };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// The exception filter retries failed requests only for 30 seconds. After that the
        /// WebException escapes, and any other exception ends the wait at once.
        /// </summary>
        private static void WaitFor(string url)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    Get(url);
                    return;
                }
                catch (WebException) when (watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Thread.Sleep(300);
                }
            }
        }

        public static string Get(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }

        /// <summary>
        /// Stop can run twice, from Dispose and from ProcessExit. Each process's
        /// InvalidOperationException is caught on its own, so the loop still reaches the other
        /// process.
        /// </summary>
        private void Stop()
        {
            foreach (var process in new[] { _engine, _repository })
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Restore runs first, while the repository and the scheduler can still be reached. A
        /// folder that cannot be deleted is left in the temporary folder.
        /// </summary>
        public void Dispose()
        {
            Restore?.Invoke();
            Stop();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// The slave's jobs. Tasks are started the way the master hands them to the slave
    /// (`POST execution/{task}/start/{execution}` on 5151): the master's own start lies behind its licence
    /// check, which the repository always refuses. So the master holds no execution of its own and logs the
    /// states the slave reports ("Received execution state for unknown task(id) ...").
    /// </summary>
    [Collection("scheduler")]
    public class SlaveTests : IClassFixture<StandInProcesses>
    {
        private readonly SchedulerFixture _scheduler;
        private readonly StandInProcesses _standIns;

        /// <summary>
        /// xUnit makes a new instance for each test. The call with the empty id only records the
        /// log offsets on first use, and its result is discarded.
        /// </summary>
        public SlaveTests(SchedulerFixture scheduler, StandInProcesses standIns)
        {
            _scheduler = scheduler;
            _standIns = standIns;
            MasterReceived(Guid.Empty.ToString());
            // Restore is null only on the first construction, so the engine is redirected once per
            // fixture and moved back in the fixture's Dispose.
            if (_standIns.Restore == null)
            {
                UseEngine(StandInProcesses.EnginePort);
                _standIns.Restore = () => UseEngine(EngineFixture.Port);
            }
        }

        /// <summary>Sets the engine service's listener port and notifies the scheduler, which reads its settings again.</summary>
        private void UseEngine(int port)
        {
            // Reads the engine service entity from the test repository and replaces its listener
            // ports with the single given port.
            var engine = JObject.Parse(StandInProcesses.Get(RepositoryFixture.Uri + "/engineservice/local"));
            engine["settings"]["listenerPorts"] = new JArray(port);
            _scheduler.Repository.Entity("engineservice", engine);
            // Counts the scheduler's reads of the engine service recorded by the test repository;
            // a new read shows the notification took effect.
            int Reads() => _scheduler.Repository.Requests.Count(r => r.StartsWith("GET engineservice/local", StringComparison.Ordinal));
            var before = Reads();
            // The change notice for the engine service entity, in the shape the notifier route
            // takes.
            var change = new JArray(new JObject { ["changeType"] = 2, ["objectType"] = "EngineService", ["objectID"] = engine["id"] });
            Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/notifier/notified", change.ToString()).Status);
            // Waits up to 10 seconds for the new read, then pauses a fixed 500 ms more after it.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (Reads() == before && DateTime.UtcNow < deadline) Thread.Sleep(100);
            Thread.Sleep(500);
        }

        /// <summary>
        /// A shared empty array for the customProperties and tags fields of every task created
        /// here.
        /// </summary>
        private static readonly JArray None = new JArray();

        /// <summary>
        /// maxRetries 0 so a failed run ends without retries. The id assigned by the test
        /// repository is returned.
        /// </summary>
        private string ReloadTask(Guid appId, string appName)
        {
            var task = _scheduler.Repository.Entity("reloadtask", new JObject
            {
                ["name"] = "Reload " + appName, ["taskType"] = 0, ["enabled"] = true, ["taskSessionTimeout"] = 10, ["maxRetries"] = 0,
                ["app"] = new JObject { ["id"] = appId.ToString(), ["name"] = appName }, ["customProperties"] = None, ["tags"] = None
            });
            return (string)task["id"];
        }

        private string ExternalProgramTask(string path, string parameters)
        {
            var task = _scheduler.Repository.Entity("externalprogramtask", new JObject
            {
                ["name"] = "Program", ["taskType"] = 1, ["enabled"] = true, ["taskSessionTimeout"] = 10, ["maxRetries"] = 0,
                ["path"] = path, ["parameters"] = parameters, ["customProperties"] = None, ["tags"] = None
            });
            return (string)task["id"];
        }

        /// <summary>
        /// The execution id is chosen here, as the master does when handing a task to the slave, so
        /// the stop route can name the same execution later.
        /// </summary>
        private static Guid Start(string taskId)
        {
            var execution = Guid.NewGuid();
            Assert.Equal(204, SchedulerFixture.Call("POST", 5151, $"/qss/execution/{taskId}/start/{execution}?userinfo=INTERNAL;sa_scheduler").Status);
            return execution;
        }

        /// <summary>
        /// Reads a slave route on 5151 and requires status 200.
        /// </summary>
        private static string Slave(string path)
        {
            var answer = SchedulerFixture.Call("GET", 5151, "/qss/" + path);
            Assert.Equal(200, answer.Status);
            return answer.Body;
        }

        /// <summary>Where the master's log files ended before these tests: only what follows is read.</summary>
        private static Dictionary<string, long> _logStart;

        /// <summary>The states the master received from the slave for a task, from the master's log.</summary>
        private string[] MasterReceived(string taskId)
        {
            // The log folder comes from the scheduler's own log manager.
            var folder = _scheduler.Resolve<IQSLogManager>().LogFilePath;
            var files = Directory.GetFiles(folder, "SchedulerManager*.txt");
            // The offsets are taken once and kept in a static field across test instances. A log
            // file created later has no entry and is read from its start.
            if (_logStart == null) _logStart = files.ToDictionary(f => f, f => new FileInfo(f).Length);
            var prefix = $"Received execution state for unknown task(id) {taskId}: ";
            // From each line that contains the prefix, the text after it up to the first tab is
            // the state. For example, "...task(id) X: Started\t..." gives "Started".
            return files.SelectMany(f => ReadShared(f, _logStart.TryGetValue(f, out var start) ? start : 0))
                .Select(line => line.IndexOf(prefix, StringComparison.Ordinal) is int at && at >= 0 ? line.Substring(at + prefix.Length).Split('\t')[0] : null)
                .Where(state => state != null).ToArray();
        }

        /// <summary>
        /// Opened with ReadWrite and Delete sharing, so the scheduler can keep writing and rolling
        /// the file. Math.Min keeps the position valid if the file is now shorter than the recorded
        /// offset.
        /// </summary>
        internal static string[] ReadShared(string file, long start)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Position = Math.Min(start, stream.Length);
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd().Split('\n');
            }
        }

        /// <summary>
        /// Waits until the master has received these states of the task. The slave posts each state on its
        /// own, so they may arrive in any order.
        /// </summary>
        private void AssertMasterReceives(string taskId, int seconds, params string[] states)
        {
            // Sorting makes arrival order irrelevant but keeps counts. A state reported twice
            // makes the sequences differ, which is how these tests check that a state arrives only
            // once.
            var expected = states.OrderBy(state => state).ToArray();
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!MasterReceived(taskId).OrderBy(state => state).SequenceEqual(expected) && DateTime.UtcNow < deadline) Thread.Sleep(250);
            // Asserting again after the deadline shows the states actually received when they do
            // not match.
            Assert.Equal(expected, MasterReceived(taskId).OrderBy(state => state));
        }

        [Fact]
        public void StopAbortsARunningReloadInTheEngine()
        {
            var appId = Guid.NewGuid();
            var taskId = ReloadTask(appId, "Long");
            var execution = Start(taskId);
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!_standIns.EngineOutput.Any(line => line.Contains($"Reload of {appId}") && line.Contains(") started")) && DateTime.UtcNow < deadline) Thread.Sleep(100);

            // The stop goes to the slave route with the same task and execution ids as the start.
            Assert.Equal(204, SchedulerFixture.Call("POST", 5151, $"/qss/execution/{taskId}/stop/{execution}?userinfo=INTERNAL;sa_scheduler").Status);

            // Once, when the provider has seen the engine's reload end.
            AssertMasterReceives(taskId, 20, "Started", "Aborted");
            // Exactly one script log starts with the app id, and the cancellation must be written
            // in it.
            Assert.Contains("Execution aborted by CancelReload", File.ReadAllText(Directory.GetFiles(_standIns.ScriptLogFolder, appId + "*").Single()));
        }

        [Fact]
        public void WhileATaskRunsTheVerificationExecutionAndLoadRoutesShowIt()
        {
            // A three-second sleep keeps the task running while the routes below are queried.
            var taskId = ExternalProgramTask("/bin/sleep", "3");
            var execution = Start(taskId);

            // These verification routes answer with the plain text true or false.
            Assert.Equal("true", Slave($"verification/execution/{execution}/isactive"));
            Assert.Equal("true", Slave($"verification/task/{taskId}/isexecuting"));
            Assert.Contains(taskId, JArray.Parse(Slave("execution/executingtasks")).Values<string>());
            Assert.Contains(execution.ToString(), JArray.Parse(Slave("execution/activeexecutions")).Values<string>());
            var canExecute = JObject.Parse(Slave($"verification/task/{taskId}/canexecute"));
            Assert.True((bool)canExecute["canExecuteTask"]);
            Assert.Equal("localhost", (string)canExecute["hostName"]);
            var load = JObject.Parse(Slave("loadbalancing/currentLoad"));
            Assert.NotEqual(Guid.Empty, (Guid)load["id"]);
            // Only the range of the load value is checked, not an exact value.
            Assert.InRange((int)load["load"], 0, 10000);

            // After the program ends, the same routes must report the execution inactive.
            AssertMasterReceives(taskId, 30, "Started", "FinishedSuccess");
            Assert.Equal("false", Slave($"verification/execution/{execution}/isactive"));
            Assert.Equal("false", Slave($"verification/task/{taskId}/isexecuting"));
            // A task id the slave never saw cannot be executed.
            var unknown = JObject.Parse(Slave($"verification/task/{Guid.NewGuid()}/canexecute"));
            Assert.False((bool)unknown["canExecuteTask"]);
        }

        [Fact]
        public void TheSlaveReportsAliveToTheMasterEverySecond()
        {
            // /monitor/slaves lists exactly one slave; Single fails otherwise.
            DateTime LastCheck() => (DateTime)JArray.Parse(SchedulerFixture.Call("GET", 5252, "/monitor/slaves").Body).Single()["lastCheckTimestamp"];
            var first = LastCheck();
            Thread.Sleep(2500);
            // Over a 2.5-second wait with one report per second, the timestamp advances by about
            // two or three seconds. The range of 1 to 4 seconds leaves room for timing jitter.
            Assert.InRange(LastCheck() - first, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4));
        }

        [Fact]
        public void AnExternalProgramThatExitsWithAPositiveCodeIsReportedOnceAsFailed()
        {
            // The shell exits with code 3, which must be reported as FinishedFail exactly once.
            var taskId = ExternalProgramTask("/bin/sh", "-c \"exit 3\"");
            Start(taskId);

            AssertMasterReceives(taskId, 30, "Started", "FinishedFail");
        }

        [Fact]
        public void AUserSyncTaskSyncsTheDirectoryAtTheCentralRepositoryAndWaitsForTheEnd()
        {
            // The test repository filters on an entity's own fields only: the central repository service
            // ("ServerNodeConfiguration.IsCentral eq true") carries that field of its node.
            _scheduler.Repository.Entity("repositoryservice", new JObject { ["serverNodeConfiguration"] = new JObject { ["id"] = _scheduler.Repository.NodeId, ["isCentral"] = true } });
            var task = _scheduler.Repository.Entity("usersynctask", new JObject
            {
                ["name"] = "Sync", ["taskType"] = 2, ["enabled"] = true, ["taskSessionTimeout"] = 10, ["maxRetries"] = 0,
                ["userDirectory"] = new JObject { ["id"] = StandInProcesses.UserDirectoryId, ["name"] = "Local directory" },
                ["customProperties"] = None, ["tags"] = None
            });
            var taskId = (string)task["id"];
            Start(taskId);

            AssertMasterReceives(taskId, 40, "Started", "FinishedSuccess");
            var directory = JObject.Parse(StandInProcesses.Get("https://localhost:4242/qrs/userdirectory/" + StandInProcesses.UserDirectoryId));
            // The directory's sync status and its last-ended time after its last-started time show
            // that the central repository recorded a finished sync.
            Assert.Equal(0, (int)directory["syncStatus"]);
            Assert.True((DateTime)directory["syncLastSuccessfulEnded"] > (DateTime)directory["syncLastStarted"]);
        }

        [Fact]
        public void ARolledLogFileIsHandedToTheRepositoryForArchiving()
        {
            var manager = _scheduler.Resolve<IQSLogManager>();
            // Appending an empty string creates the file if it is missing, without changing its
            // content.
            var file = Path.Combine(manager.LogFilePath, "Service.txt");
            File.AppendAllText(file, "");
            // Backdating the last write by a day makes the next log entry roll the file.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-1));

            manager.GetLogger(Facility.Service, GetType()).Info("after midnight");

            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!_scheduler.Repository.Requests.Contains("POST log/rolled/scheduler") && DateTime.UtcNow < deadline) Thread.Sleep(100);
            Assert.Contains("POST log/rolled/scheduler", _scheduler.Repository.Requests);
            Assert.NotEmpty(Directory.GetFiles(manager.LogFilePath, "Service_*.txt"));
        }
    }

    /// <summary>
    /// The seed's reload of "Failing app" (its reload fails in the engine stand-in), started by the master past
    /// its licence check (<see cref="MasterFixture"/>): the slave's report ends in the repository's result.
    /// </summary>
    [Collection("master")]
    public class SlaveReloadResultTests
    {
        /// <summary>
        /// Id of the seeded task, used for the licence switch, the start route and the result
        /// lookup.
        /// </summary>
        private static readonly Guid ReloadFailingApp = new Guid("d0000000-0000-4000-8000-000000000004");
        private readonly MasterFixture _master;

        public SlaveReloadResultTests(MasterFixture master)
        {
            _master = master;
        }

        [Fact]
        public void AReloadThatFailsInTheEngineEndsFailedInTheRepositoryWithItsScriptLog()
        {
            // Lets this task pass the master fixture's licence check.
            _master.TasksBehindLicenceCheck[ReloadFailingApp] = true;

            // The start's status is not checked; the outcome is judged by the repository's result.
            MasterFixture.Call("POST", $"https://localhost:5050/qss/task/{ReloadFailingApp}/start?userinfo=INTERNAL%5Cadmin");

            // Waits for a result with status 8 and requires exactly one such result.
            var result = _master.WaitForResults(ReloadFailingApp, r => (int)r["status"] == 8).Single(r => (int)r["status"] == 8);
            Assert.Contains(result["details"], d => ((string)d["message"]).Contains("Reload failed in Engine"));
            // A non-empty file reference ties the result to its script log.
            Assert.NotEqual(Guid.Empty, (Guid)result["fileReferenceID"]);
        }
    }
}
