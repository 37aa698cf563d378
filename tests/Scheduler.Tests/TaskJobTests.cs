/*
 * Creates task entities in the repository fixture and then either asks the master to start one or
 * hands an execution straight to the slave. The results are judged from the master's log files,
 * which MasterReceived searches, from a marker file the external program creates, and from the
 * calls the engine fixture records. The log search relies on the fixture's /apilogcontext and
 * /record flags to write incoming calls into those files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Scheduler.Domain.Model;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>
    /// The class shares the running scheduler, its repository fixture and its engine fixture with
    /// the other "scheduler" tests.
    /// </summary>
    [Collection("scheduler")]
    public class TaskJobTests
    {
        private readonly SchedulerFixture _scheduler;

        public TaskJobTests(SchedulerFixture scheduler)
        {
            _scheduler = scheduler;
        }

        [Fact]
        public void TheMasterStartsNoTaskWhileTheRepositoryAnswersUnlicensed()
        {
            // This is an external program task that runs /bin/true.
            var task = _scheduler.Repository.Entity("externalprogramtask", new JObject
            {
                ["name"] = "never", ["taskType"] = 1, ["enabled"] = true, ["taskSessionTimeout"] = 10, ["maxRetries"] = 0,
                ["path"] = "/bin/true", ["parameters"] = "", ["customProperties"] = new JArray(), ["tags"] = new JArray()
            });
            var id = (string)task["id"];
            // The master learns of the new task only through this change notification.
            var change = new JArray(new JObject { ["changeType"] = 1, ["objectType"] = "ExternalProgramTask", ["objectID"] = id });
            Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/notifier/notified", change.ToString()).Status);

            var started = SchedulerFixture.Call("POST", 5050, $"/qss/task/{id}/start/synchronous?userinfo=INTERNAL;sa_repository");
            // The master must have asked the repository about the licence.
            Assert.Contains(_scheduler.Repository.Requests, r => r == "GET license");
            // For 3 seconds, no execution start may appear in the master's logs.
            Assert.False(MasterReceived($"/qss/execution/{id}/start/", 3));
        }

        /// <summary>Whether the master got the call, as its API log (on by /apilogcontext) and communication record (on by /record) show.</summary>
        private static bool MasterReceived(string path, int seconds = 40)
        {
            // These are the scheduler's logs in the fixture's data folder.
            var folder = Path.Combine(SchedulerFixture.DataFolder, "Log", "Scheduler");
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The do-while scans at least once, even when seconds is 0, and it returns as soon as
            // any file contains the path.
            do
            {
                foreach (var file in Directory.GetFiles(folder, "*.txt"))
                {
                    // FileShare.ReadWrite lets the test read files that the scheduler's logger
                    // still has open for writing.
                    using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        if (reader.ReadToEnd().Contains(path)) return true;
                    }
                }
                Thread.Sleep(200);
            } while (DateTime.UtcNow < deadline);
            return false;
        }

        /// <summary>
        /// Starts behind the master's licence check: the execution is handed to the slave as the master
        /// does, the slave runs the program and reports the outcome back to the master.
        /// </summary>
        [Fact]
        public void TheSlaveRunsAnExternalProgramTaskAndReportsItsSuccessToTheMaster()
        {
            // A unique path keeps this run's marker apart from any other.
            var marker = Path.Combine(Path.GetTempPath(), "scheduler-test-" + Guid.NewGuid().ToString("N"));
            var task = _scheduler.Repository.Entity("externalprogramtask", new JObject
            {
                ["name"] = "sh", ["taskType"] = 1, ["enabled"] = true, ["taskSessionTimeout"] = 10, ["maxRetries"] = 0,
                ["path"] = "/bin/sh", ["parameters"] = $"-c \"sleep 1; touch {marker}\"", ["customProperties"] = new JArray(), ["tags"] = new JArray()
            });
            var id = (string)task["id"];
            // The test chooses the execution id itself, because the call goes straight to the
            // slave and skips the master.
            var execution = Guid.NewGuid();

            var started = SchedulerFixture.Call("POST", 5151, $"/qss/execution/{id}/start/{execution}?userinfo=INTERNAL;sa_repository");
            Assert.Equal(204, started.Status);

            // The status change reported to the master carries FinishedSuccess as its integer
            // value.
            Assert.True(MasterReceived($"/qss/execution/{id}/{execution}/statuschange?newstate={(int)TaskExecutionStatus.FinishedSuccess}"));
            // The marker exists only if the shell command really ran, after its one-second sleep.
            Assert.True(File.Exists(marker));
            File.Delete(marker);
        }

        /// <summary>Also behind the master's licence check: the slave reloads an app through the engine and reports completion.</summary>
        [Fact]
        public void TheSlaveReloadsAnAppThroughTheEngineAndReportsItsSuccessToTheMaster()
        {
            // The reload task refers to this app by id and name.
            var app = _scheduler.Repository.Entity("app", new JObject { ["name"] = "Sales", ["owner"] = new JObject { ["userDirectory"] = "DIR", ["userId"] = "anna" } });
            var task = _scheduler.Repository.Entity("reloadtask", new JObject
            {
                ["name"] = "reload", ["taskType"] = 0, ["enabled"] = true, ["taskSessionTimeout"] = 10, ["maxRetries"] = 0,
                ["app"] = new JObject { ["id"] = app["id"], ["name"] = "Sales" }, ["customProperties"] = new JArray(), ["tags"] = new JArray()
            });
            var id = (string)task["id"];
            var execution = Guid.NewGuid();

            Assert.Equal(204, SchedulerFixture.Call("POST", 5151, $"/qss/execution/{id}/start/{execution}?userinfo=INTERNAL;sa_repository").Status);

            Assert.True(MasterReceived($"/qss/execution/{id}/{execution}/statuschange?newstate={(int)TaskExecutionStatus.FinishedSuccess}"));
            var calls = _scheduler.Engine.Calls.ToList();
            // The engine must be asked to open the document, reload it and save it, in that order,
            // while progress is polled in between.
            Assert.True(calls.IndexOf("OpenDoc") < calls.IndexOf("DoReloadEx") && calls.IndexOf("DoReloadEx") < calls.IndexOf("DoSave"));
            Assert.Contains("GetProgress", calls);
        }
    }
}
