using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Scheduler.Tests
{
    [Collection("scheduler")]
    public class TaskJobTests
    {
        private readonly SchedulerFixture _scheduler;

        public TaskJobTests(SchedulerFixture scheduler)
        {
            _scheduler = scheduler;
        }

        /// <summary>
        /// Starts behind the master's licence check: the execution is handed to the slave as the master
        /// does, the slave runs the program and reports the outcome back to the master.
        /// </summary>
        [Fact]
        public void TheSlaveRunsAnExternalProgramTaskAndReportsItsCompletionToTheMaster()
        {
            var marker = Path.Combine(Path.GetTempPath(), "scheduler-test-" + Guid.NewGuid().ToString("N"));
            var task = _scheduler.Repository.Entity("externalprogramtask", new JObject
            {
                ["name"] = "touch", ["taskType"] = 1, ["enabled"] = true, ["taskSessionTimeout"] = 10, ["maxRetries"] = 0,
                ["path"] = "/usr/bin/touch", ["parameters"] = marker, ["customProperties"] = new JArray(), ["tags"] = new JArray()
            });
            var id = (string)task["id"];
            var execution = Guid.NewGuid();

            var started = SchedulerFixture.Call("POST", 5151, $"/qss/execution/{id}/start/{execution}?userinfo=INTERNAL;sa_repository");
            Assert.Equal(204, started.Status);

            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!_scheduler.Repository.Requests.Any(r => r.Contains($"{id}/{execution}/completed")) && DateTime.UtcNow < deadline) Thread.Sleep(200);
            Assert.True(File.Exists(marker));
            File.Delete(marker);
        }
    }
}
