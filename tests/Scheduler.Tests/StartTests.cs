/*
 * Exercises the scheduler that SchedulerFixture runs in-process and shares across the "scheduler"
 * collection. The tests use the master on 5050, the slave on 5151 and the monitor on 5252 through
 * SchedulerFixture.Call. They check the requests the repository fixture recorded during startup,
 * the alive, health and monitor endpoints, and the management endpoints for trace, record and
 * apilogcontext. They also check the OpenAPI documents and how the scheduler reacts to change
 * notifications posted to /qss/notifier/notified. Because the process is shared, a test that
 * switches a setting puts it back before it ends, so the flag checks hold in any test order.
 */
using System;
using System.IO;
using System.Linq;
using Garvovex.Sense.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>The jobs of `Scheduler.exe -standalone /trace=Tasks,EntityEvents /record /apilogcontext`.</summary>
    [Collection("scheduler")]
    public class StartTests
    {
        private readonly SchedulerFixture _scheduler;

        public StartTests(SchedulerFixture scheduler)
        {
            _scheduler = scheduler;
        }

        [Fact]
        public void StartReadsTheLocalSettingsAndRegistersForNotifications()
        {
            // The coordinator's own registrations follow the settings update, so they may come a little later.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!_scheduler.Repository.Requests.Contains("POST notification?name=SCHEDULERSERVICE") && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(200);
            // The recorded requests are copied once, after the wait, so every assertion below sees
            // the same list.
            var requests = _scheduler.Repository.Requests.ToList();
            Assert.Contains("GET about", requests);
            Assert.Contains(requests, r => r.StartsWith("GET schedulerservice/local", StringComparison.Ordinal));
            // The six entity types each need their own notification registration, and the
            // repository fixture records them as POSTs.
            foreach (var type in new[] { "SCHEDULERSERVICE", "ENGINESERVICE", "SERVICECLUSTER", "SERVERNODECONFIGURATION", "RELOADTASK", "SCHEMAEVENT" })
            {
                Assert.Contains("POST notification?name=" + type, requests);
            }
        }

        [Fact]
        public void MasterAndSlaveAnswerAliveAndTheMasterIsHealthy()
        {
            var master = SchedulerFixture.Call("GET", 5050, "/qss/alive");
            var slave = SchedulerFixture.Call("GET", 5151, "/qss/alive");
            Assert.Equal(200, master.Status);
            Assert.Equal(200, slave.Status);
            // The master's alive answer is JSON that carries a timestamp.
            Assert.NotNull(JObject.Parse(master.Body)["timestamp"]);
            Assert.Equal(200, SchedulerFixture.Call("GET", 5050, "/qss/health").Status);
        }

        [Fact]
        public void MonitorListsTheCountersAndTheConnectedSlave()
        {
            // The metrics come back as a JSON array of objects, each with a name.
            var counters = JArray.Parse(SchedulerFixture.Call("GET", 5252, "/monitor/metrics").Body);
            Assert.Contains(counters, c => (string)c["name"] == "# of connected slaves");
            var slaves = JArray.Parse(SchedulerFixture.Call("GET", 5252, "/monitor/slaves").Body);
            // Assert.Single fails unless exactly one slave is listed, and it returns that slave so
            // its isAlive flag can be checked.
            Assert.True((bool)Assert.Single(slaves)["isAlive"]);
        }

        [Fact]
        public void CommandLineFlagsTakeEffect()
        {
            // The expected values mirror the fixture's arguments: /trace=Tasks,EntityEvents turns
            // those two on, and the lower-case query shows that names are matched regardless of
            // case. Executions stays off, /record turns recording on and /apilogcontext turns the
            // API log context on.
            Assert.Equal("true", SchedulerFixture.Call("GET", 5050, "/qss/internal/management/trace?facility=Tasks").Body);
            Assert.Equal("true", SchedulerFixture.Call("GET", 5050, "/qss/internal/management/trace?facility=entityevents").Body);
            Assert.Equal("false", SchedulerFixture.Call("GET", 5050, "/qss/internal/management/trace?facility=Executions").Body);
            Assert.True((bool)JObject.Parse(SchedulerFixture.Call("GET", 5050, "/qss/internal/management/record").Body)["enabled"]);
            Assert.Equal("true", SchedulerFixture.Call("GET", 5050, "/qss/internal/management/apilogcontext").Body);
        }

        [Fact]
        public void TraceFacilitiesAreListedAndSwitchedByName()
        {
            var facilities = JArray.Parse(SchedulerFixture.Call("GET", 5050, "/qss/internal/management/trace/facility").Body).Select(f => (string)f);
            // All eight facilities must appear, in exactly this order.
            Assert.Equal(new[] { "RepositoryCommunication", "HealthReport", "EntityEvents", "SlaveManagement", "ScheduledTriggers", "ChainTriggers", "Tasks", "Executions" }, facilities);

            // The upper-case name still switches HealthReport. It is switched off again below so
            // that other tests see the default.
            Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/internal/management/trace/activate?facility=HEALTHREPORT").Status);
            Assert.Equal("true", SchedulerFixture.Call("GET", 5050, "/qss/internal/management/trace?facility=HealthReport").Body);
            Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/internal/management/trace/deactivate?facility=HealthReport").Status);
            Assert.Equal("false", SchedulerFixture.Call("GET", 5050, "/qss/internal/management/trace?facility=HealthReport").Body);

            // An unknown facility gives 400, and the body names it.
            var unknown = SchedulerFixture.Call("POST", 5050, "/qss/internal/management/trace/activate?facility=nosuch");
            Assert.Equal(400, unknown.Status);
            Assert.Contains("nosuch", unknown.Body);
        }

        [Fact]
        public void RecordingKeepsItsPathWhenReenabledAndApiLogContextSwitches()
        {
            var before = JObject.Parse(SchedulerFixture.Call("GET", 5050, "/qss/internal/management/record").Body);
            Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/internal/management/record/disable").Status);
            Assert.False((bool)JObject.Parse(SchedulerFixture.Call("GET", 5050, "/qss/internal/management/record").Body)["enabled"]);
            // An empty filepath keeps the previous path, as the check below confirms, while the
            // file name template is stored exactly as written, placeholder included.
            Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/internal/management/record/enable?filepath=&filenametemplate=traffic_{0:yyyy}.txt").Status);
            var after = JObject.Parse(SchedulerFixture.Call("GET", 5050, "/qss/internal/management/record").Body);
            Assert.True((bool)after["enabled"]);
            Assert.Equal((string)before["filePath"], (string)after["filePath"]);
            Assert.Equal("traffic_{0:yyyy}.txt", (string)after["fileNameTemplate"]);

            // The API log context is toggled off and then left on, matching the command line that
            // TaskJobTests relies on.
            Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/internal/management/apilogcontext/disable").Status);
            Assert.Equal("false", SchedulerFixture.Call("GET", 5050, "/qss/internal/management/apilogcontext").Body);
            Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/internal/management/apilogcontext/enable").Status);
            Assert.Equal("true", SchedulerFixture.Call("GET", 5050, "/qss/internal/management/apilogcontext").Body);
        }

        [Fact]
        public void AboutServesTheOpenApiDocumentsWithTheHostOfTheLocalNode()
        {
            // The three documents are listed in this order.
            Assert.Equal(new[] { "Master", "Monitor", "Slave" }, JArray.Parse(SchedulerFixture.Call("GET", 5050, "/qss/about/openapi").Body).Select(n => (string)n));
            var slave = JObject.Parse(SchedulerFixture.Call("GET", 5050, "/qss/about/openapi/slave").Body);
            // The slave document names this node with the slave port and has no schemes property.
            Assert.Equal("localhost:5151", (string)slave["host"]);
            Assert.NotNull(slave["paths"]["/execution/{id}/start/{executionid}"]);
            Assert.Null(slave["schemes"]);
            Assert.Equal(404, SchedulerFixture.Call("GET", 5050, "/qss/about/openapi/nosuch").Status);
        }

        [Fact]
        public void ASchedulerDisabledAndEnabledAgainTakesUpItsRolesAgain()
        {
            // The log folder is the one the running log manager writes to.
            var folder = _scheduler.Resolve<IQSLogManager>().LogFilePath;
            // The existing logs already hold transitions from startup, so the counts serve as
            // baselines and the waits look for increases, not for exact values.
            int Transitions(string role, string state) => Directory.GetFiles(folder, "*.txt")
                .SelectMany(file => SlaveTests.ReadShared(file, 0)).Count(line => line.Contains($"Successfully transitioned {role} into state {state}."));
            void Enable(bool enabled)
            {
                // Enable reads the node configuration from the repository fixture, changes
                // schedulerEnabled, writes it back, and then tells the master that this node's
                // configuration changed.
                var node = RepositoryFixture.Uri + "/servernodeconfiguration/" + _scheduler.Repository.NodeId;
                var settings = JObject.Parse(MasterFixture.Call("GET", node).Body);
                settings["schedulerEnabled"] = enabled;
                Assert.Equal(200, MasterFixture.Call("PUT", node, settings.ToString()).Status);
                var change = new JArray(new JObject { ["changeType"] = 2, ["objectType"] = "ServerNodeConfiguration", ["objectID"] = _scheduler.Repository.NodeId });
                Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/notifier/notified", change.ToString()).Status);
            }
            // The final assertion runs the condition once more, so a timeout fails as an assertion
            // and not as an exception.
            void WaitFor(Func<bool> condition, int seconds)
            {
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                while (!condition() && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(200);
                Assert.True(condition());
            }

            var slaveActive = Transitions("slave", "Active");
            var masterActive = Transitions("master", "Active");
            var slaveInactive = Transitions("slave", "Inactive");
            // The slave goes inactive first, and only then is the scheduler enabled again.
            Enable(false);
            WaitFor(() => Transitions("slave", "Inactive") > slaveInactive, 30);
            Enable(true);
            WaitFor(() => Transitions("slave", "Active") > slaveActive, 30);
            // A master that takes over waits 30 seconds first; then it sees the slave alive again.
            WaitFor(() => Transitions("master", "Active") > masterActive, 90);
            // SingleOrDefault and the null checks treat an empty slave list as not alive yet, so
            // polling continues.
            WaitFor(() => JArray.Parse(SchedulerFixture.Call("GET", 5252, "/monitor/slaves").Body).SingleOrDefault()?["isAlive"]?.Value<bool>() == true, 60);
        }

        [Fact]
        public void ANotificationOfTheSchedulerServiceMakesTheSchedulerReadItsSettingsAgain()
        {
            // This counts how often the scheduler has fetched its local settings.
            int Reads() => _scheduler.Repository.Requests.Count(r => r.StartsWith("GET schedulerservice/local", StringComparison.Ordinal));
            var before = Reads();
            // A fresh Guid is used as the object id, and the test still expects the scheduler to
            // read its settings again.
            var change = new JArray(new JObject { ["changeType"] = 2, ["objectType"] = "SchedulerService", ["objectID"] = Guid.NewGuid() });
            Assert.Equal(204, SchedulerFixture.Call("POST", 5050, "/qss/notifier/notified", change.ToString()).Status);
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (Reads() == before && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(200);
            Assert.True(Reads() > before);
        }
    }
}
