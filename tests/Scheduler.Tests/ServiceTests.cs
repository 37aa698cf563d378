/*
 * Runs the built Scheduler.exe as a separate process, under mono-service, under plain mono with
 * boot arguments, and with bootstrap arguments, and judges it by exit code, captured output, log
 * files and HTTP answers. Each test instance creates its own data folder and hands it to every
 * child process through an environment variable; Dispose deletes the folder afterwards. The
 * service test also starts the repository stub as a process on port 4242 and, whatever the
 * outcome, kills the daemon and the stub in nested finally blocks. The assembly attributes turn
 * off parallel runs, and ServiceCollectionFirst puts the "service" collection ahead of the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;
using Xunit;
using Xunit.Abstractions;

// The scheduler binds fixed ports (4242 for its repository, 5050, 5151, 5252): one collection at a time, and
// this one first, as the in-process scheduler of the other keeps its monitor port open after it stopped.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Scheduler.Tests.ServiceCollectionFirst", "Scheduler.Tests")]

namespace Scheduler.Tests
{
    /// <summary>
    /// The built Scheduler.exe run as the README starts it: under mono-service, with `@boot[service:...]`, with
    /// `-bootstrap`. Each run gets its own data folder (GARVOVEX_SENSE_PROGRAMDATA), where the program writes its logs.
    /// </summary>
    [Collection("service")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The trailing slash is trimmed so that GetDirectoryName returns the parent folder, for
        /// example ".../bin/Debug/net48/" becomes ".../bin/Debug/net48", whose parent is
        /// ".../bin/Debug".
        /// </summary>
        private static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// This is the name of the build configuration folder, "Debug" in the example above. It is
        /// reused to find both the program and the repository stub builds.
        /// </summary>
        private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(BinFolder));
        /// <summary>
        /// Static initializers run in the order they are written, so Root and Program must stay
        /// below BinFolder and Configuration, which they depend on.
        /// </summary>
        private static readonly string Root = FindRoot(BinFolder);
        private static readonly string Program = Path.Combine(Root, "004_Scheduler", "bin", Configuration, "net48", "Scheduler.exe");

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder, and the
        /// constructor creates it.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "scheduler-service-" + Guid.NewGuid().ToString("N"));

        public ServiceTests()
        {
            Directory.CreateDirectory(_data);
        }

        [Fact]
        public void UnderMonoServiceOnStartRunsTheSchedulerAndSigtermStopsIt()
        {
            // mono-service is given this lock file through -l, and the test reads the daemon's
            // process id back from it.
            var lockFile = Path.Combine(_data, "scheduler.lock");
            var logFile = Path.Combine(_data, "Log", "Scheduler", "SchedulerManager.txt");
            using (var repository = StartRepository())
            {
                // Zero means the daemon's process id is not known yet; the cleanup below uses that
                // to decide whether it can kill anything.
                var daemon = 0;
                try
                {
                    // Only the launch must exit with 0 here; the scheduler itself keeps running as
                    // a daemon.
                    Assert.Equal(0, Run("mono-service", $"-l:{lockFile} {Program}").Code);
                    // This waits until the lock file exists and holds an integer, which TryParse
                    // also stores in daemon.
                    WaitFor(() => File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out daemon));
                    WaitFor(() => SchedulerFixture.Call("GET", 5252, "/monitor/slaves").Body.Contains("\"isAlive\":true"));
                    Assert.Equal(200, SchedulerFixture.Call("GET", 5050, "/qss/health").Status);
                    Assert.Contains("# of running engines", SchedulerFixture.Call("GET", 5252, "/monitor/metrics").Body);
                    // The master activates on its own, after the slave and the monitor answer.
                    WaitFor(() => File.ReadAllText(logFile).Contains("Successfully transitioned master into state Active."));
                }
                finally
                {
                    // If the test failed before the process id was read, the cleanup tries the
                    // lock file once more so that the daemon is not left running.
                    try
                    {
                        if (daemon == 0 && File.Exists(lockFile)) int.TryParse(File.ReadAllText(lockFile).Trim(), out daemon);
                        // Plain kill sends SIGTERM, which lets the scheduler stop itself and write
                        // its stop message.
                        if (daemon != 0) Run("kill", daemon.ToString());
                        WaitFor(() => !Process.GetProcesses().Any(p => p.Id == daemon));
                    }
                    finally
                    {
                        // The inner finally makes sure the repository stub is killed even if
                        // stopping the daemon timed out.
                        repository.Kill();
                        repository.WaitForExit();
                    }
                }
            }
            // The log is read only after shutdown, because the stop message is written while the
            // daemon handles SIGTERM.
            var log = File.ReadAllText(logFile);
            Assert.Contains("Successfully transitioned master into state Active.", log);
            Assert.Contains("Engine stopped. Scheduler stopped.", log);
        }

        /// <summary>Stop comes before uninstall, install before start, whatever the order written.</summary>
        [Theory]
        [InlineData("@boot[service:install/start]", "Install")]
        [InlineData("@boot[service:start/install]", "Install")]
        [InlineData("@boot[service:stop/uninstall]", "Stop")]
        [InlineData("@boot[service:uninstall/stop]", "Stop")]
        public void BootTasksEndInMonosRefusalToListServicesBeforeAnythingIsInstalled(string boot, string firstTask)
        {
            // mono's service controller cannot list services, so every boot task fails on its
            // first step. The stack frame naming that step shows which task ran first.
            var (code, output) = Run("mono", $"{Program} {boot} -standalone");
            Assert.NotEqual(0, code);
            Assert.Contains("System.NotImplementedException", output);
            Assert.Contains("at System.ServiceProcess.UnixServiceController.GetServices", output);
            Assert.Contains($"at Scheduler.Booter+Service.{firstTask} ()", output);
            // Neither an install state file next to the program nor a Log folder may exist, so
            // nothing was installed and the scheduler never began logging.
            Assert.False(File.Exists(Path.ChangeExtension(Program, ".InstallState")));
            Assert.False(Directory.Exists(Path.Combine(_data, "Log")));
        }

        [Theory]
        [InlineData("")]
        [InlineData("-standalone @boot[service:start]")]
        [InlineData("@boot[]")]
        [InlineData("@bootservice:start")]
        [InlineData("@boot[web:start]")]
        [InlineData("@boot[service:restart]")]
        public void ArgumentsWithoutABootTaskFirstRunTheSchedulerNormally(string args)
        {
            // Handle is found by name in the program assembly and called with a null target, so it
            // is static. Splitting without empty entries turns "" into an empty array. Each case
            // puts no valid boot task first: one comes after another argument, or has empty or
            // missing brackets, a kind other than service, or an action outside the ones tested
            // above.
            var handle = typeof(Runner).Assembly.GetType("Scheduler.Booter").GetMethod("Handle");
            Assert.False((bool)handle.Invoke(null, new object[] { args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) }));
        }

        [Theory]
        [InlineData("-bootstrap", true)]
        [InlineData("/bootstrap=install", true)]
        [InlineData("-bootstrap=uninstall", false)]
        public void BootstrapSetsUpTheCounterCategoryAndEndsWithoutStartingTheScheduler(string argument, bool creates)
        {
            // Bootstrap runs must end with exit code 0, report the chosen mode, and finish without
            // starting the scheduler. Counters are created only for install.
            var (code, output) = Run("mono", $"{Program} {argument}");
            Assert.Equal(0, code);
            Assert.Contains("Bootstrap = " + (creates ? "Install" : "Uninstall"), output);
            Assert.Equal(creates, output.Contains("Creating performance counters.."));
            Assert.DoesNotContain("Could not setup performance counters", output);
            Assert.Contains("Bootstrap mode has terminated.", output);
            Assert.DoesNotContain("Scheduler starting", output);
        }

        /// <summary>
        /// This walks up the folders until one contains Program.sln. If none does, GetDirectoryName
        /// ends at null and Path.Combine throws.
        /// </summary>
        private static string FindRoot(string folder)
        {
            while (!File.Exists(Path.Combine(folder, "Program.sln"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }

        /// <summary>The repository stand-in with the scheduler seed, built first when its build is missing.</summary>
        private Process StartRepository()
        {
            // The stub is built only when its dll is missing, and then started with the scheduler
            // seed.
            var project = Path.Combine(Root, "stubs", "RepositoryService");
            var dll = Path.Combine(project, "bin", Configuration, "net10.0", "RepositoryService.dll");
            if (!File.Exists(dll)) Assert.Equal(0, Run("dotnet", $"build {project} -c {Configuration}").Code);
            var repository = Process.Start(Start("dotnet", $"{dll} --seed {Path.Combine(project, "seed-scheduler.json")}"));
            // The handlers do nothing, but BeginOutputReadLine and BeginErrorReadLine keep
            // emptying the redirected pipes, so the stub does not block on full output buffers.
            repository.OutputDataReceived += (s, e) => { };
            repository.ErrorDataReceived += (s, e) => { };
            repository.BeginOutputReadLine();
            repository.BeginErrorReadLine();
            try
            {
                // This polls until something answers on port 4242.
                WaitFor(() => SchedulerFixture.Call("GET", 4242, "/qrs/about").Status == 200);
                // If the stub has already exited, the 200 came from another process that holds
                // port 4242.
                Assert.False(repository.HasExited, "port 4242 is taken");
                return repository;
            }
            catch
            {
                // On failure the stub is killed before the exception is rethrown, so it is not
                // left behind.
                if (!repository.HasExited) repository.Kill();
                throw;
            }
        }

        /// <summary>
        /// The processes run without a shell and from the solution root, with stdout and stderr
        /// captured. The data folder variable points at this test's own folder.
        /// </summary>
        private ProcessStartInfo Start(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root
            };
            start.EnvironmentVariables["GARVOVEX_SENSE_PROGRAMDATA"] = _data;
            return start;
        }

        private (int Code, string Output) Run(string file, string arguments)
        {
            using (var process = Process.Start(Start(file, arguments)))
            {
                // stderr is read asynchronously while stdout is read to its end; reading both one
                // after the other could hang if the child fills the unread pipe.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                // The wait is limited to 120000 ms, two minutes. The output returned is all of
                // stdout followed by all of stderr, not interleaved.
                Assert.True(process.WaitForExit(120000), file + " " + arguments + " did not end");
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>
        /// This polls every 500 ms for up to 60 s. A WebException counts as not ready yet, for
        /// example while a port is not listening, and any other exception fails the wait at once.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                try
                {
                    if (condition()) return;
                }
                catch (WebException)
                {
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("Waited 60 s in vain");
        }

        public void Dispose()
        {
            Directory.Delete(_data, true);
        }
    }

    /// <summary>
    /// OrderBy is stable, so "service" goes first with key 0 and the other collections keep their
    /// relative order behind it.
    /// </summary>
    public class ServiceCollectionFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(collection => collection.DisplayName == "service" ? 0 : 1);
    }
}
