using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>The master's jobs against the repository stand-in: start and stop, time triggers, chains, dispatch, reloads.</summary>
    [Collection("master")]
    public class MasterTests
    {
        /// <summary>
        /// The user directory and name, URL-encoded, sent as userinfo on every start and stop.
        /// </summary>
        private const string Admin = "INTERNAL%5Cadmin";
        /// <summary>
        /// These are rule states that a chain waits for, not the result statuses on the next line.
        /// </summary>
        private const int TaskSuccessful = 1, TaskFail = 2;
        /// <summary>
        /// These are the status codes that execution results carry.
        /// </summary>
        private const int FinishedSuccess = 7, FinishedFail = 8, Aborted = 6, Skipped = 9, Error = 11;
        private static readonly Guid Echo = new Guid("d0000000-0000-4000-8000-000000000002");
        private readonly MasterFixture _master;

        public MasterTests(MasterFixture master)
        {
            _master = master;
        }

        /// <summary>
        /// Returns the HTTP status and the raw body. The timeout goes straight to
        /// MasterFixture.Call; it is 30000 by default and raised to 120000 where the master retries
        /// a lookup.
        /// </summary>
        private static (int Status, string Body) Master(string method, string path, int timeout = 30000) =>
            MasterFixture.Call(method, "https://localhost:5050/qss/" + path, timeout: timeout);

        /// <summary>
        /// Collects the message of each entry in a result's details array; most assertions match on
        /// these messages.
        /// </summary>
        private static string[] Messages(JObject result) => result["details"].Select(d => (string)d["message"]).ToArray();

        [Fact]
        public void StartIsRefusedWithoutALicence()
        {
            var started = Master("POST", $"task/{Echo}/start/synchronous?userinfo={Admin}");

            // A start without a licence still answers 200, but with an empty session id; the
            // refusal only shows up as an Error result.
            Assert.Equal(200, started.Status);
            Assert.Equal(Guid.Empty, JToken.Parse(started.Body).ToObject<Guid>());
            // WaitForResults can return other results of the task as well, so the Error one is
            // picked out again.
            var refused = _master.WaitForResults(Echo, r => (int)r["status"] == Error).First(r => (int)r["status"] == Error);
            Assert.Contains("License not found", Messages(refused));
        }

        [Fact]
        public void AStartOfAnUnknownTaskAnswersAndAKnownTaskStillRunsAfterIt()
        {
            var unknown = Guid.NewGuid();

            // The master looks the id up in the repository, retrying a failed access every 10 s.
            Assert.Equal(404, Master("POST", $"task/{unknown}/start/synchronous?userinfo={Admin}", 120000).Status);
            // The asynchronous start answers 204 at once, without waiting for the lookup.
            Assert.Equal(204, Master("POST", $"task/{unknown}/start?userinfo={Admin}").Status);

            // Waits until the master has logged that it gave up on the unknown id, then checks
            // that a real task still starts and finishes.
            MasterFixture.WaitFor(() => _master.Log("SchedulerManager").Contains($"Received start for unknown task(id) '{unknown}'"), "The unknown start was not logged", 120);
            var task = _master.AddProgramTask("after unknown", "/bin/sleep", "1");
            Assert.NotEqual(Guid.Empty, JToken.Parse(Master("POST", $"task/{task}/start/synchronous?userinfo={Admin}").Body).ToObject<Guid>());
            _master.WaitForResults(task, r => (int)r["status"] == FinishedSuccess);
        }

        [Fact]
        public void StartSynchronousRunsTheTaskOnTheSlaveAndWritesTheResult()
        {
            var task = _master.AddProgramTask("echo", "/bin/sleep", "1");

            var started = Master("POST", $"task/{task}/start/synchronous?userinfo={Admin}");

            // The synchronous start returns the new session id, and the finished result must carry
            // the same id as executionID.
            var session = JToken.Parse(started.Body).ToObject<Guid>();
            Assert.NotEqual(Guid.Empty, session);
            var result = _master.WaitForResults(task, r => (int)r["status"] == FinishedSuccess).Single();
            Assert.Equal(session, (Guid)result["executionID"]);
            Assert.Contains(Messages(result), m => m.Contains("Sending task to slave scheduler localhost"));
            var operational = JObject.Parse(_master.Repository("GET", $"externalprogramtask/{task}").Body)["operational"];
            // The task's operational record is updated separately from the result, so it is polled
            // until it points at this result.
            MasterFixture.WaitFor(() => (Guid?)JObject.Parse(_master.Repository("GET", $"externalprogramtask/{task}").Body).SelectToken("operational.lastExecutionResult.id") == (Guid)result["id"],
                "The task's operational record has not the last result");
        }

        [Fact]
        public void AFailingTaskIsRetriedUpToItsMaximum()
        {
            // A program that cannot be found fails every run; maxRetries 1 allows one retry after
            // the first failure.
            var task = _master.AddProgramTask("missing", "/nonexistent/program", "", maxRetries: 1);

            Master("POST", $"task/{task}/start?userinfo={Admin}");

            var results = _master.WaitForResults(task, r => Messages(r).Contains("Max retries reached (1)"));
            // The two results are the first run and its single retry; both failed and both were
            // sent to the slave.
            Assert.Equal(2, results.Count);
            Assert.All(results, r => Assert.Equal(FinishedFail, (int)r["status"]));
            Assert.All(results, r => Assert.Contains(Messages(r), m => m.Contains("Sending task to slave scheduler")));
        }

        [Fact]
        public void AReloadRunsThroughTheEngineOnePerAppAndTheMasterTakesItsArchivedScriptLog()
        {
            // Both reload tasks point at this one app, and the app carries an owner.
            var app = _master.Add("app", new JObject { ["name"] = "Budget", ["owner"] = new JObject { ["userDirectory"] = "INTERNAL", ["userId"] = "admin" } });
            var task = ReloadTask(app, "reload Budget");
            var other = ReloadTask(app, "reload Budget again");

            Master("POST", $"task/{task}/start/synchronous?userinfo={Admin}");
            // The second start is asynchronous and is issued after the first start's call has
            // returned.
            Master("POST", $"task/{other}/start?userinfo={Admin}");

            var result = _master.WaitForResults(task, r => (int)r["status"] == FinishedSuccess).Single();
            Assert.Equal((Guid)app["id"], (Guid)result["appID"]);
            Assert.Contains("Reference to scriptlog added", Messages(result));
            Assert.NotEqual(Guid.Empty, (Guid)result["fileReferenceID"]);
            // One run per app: the second reload of the app meets the first one running.
            var refused = _master.WaitForResults(other, r => Messages(r).Contains("App already updating.")).First();
            Assert.DoesNotContain(Messages(refused), m => m.Contains("Sending task to slave"));
        }

        private Guid ReloadTask(JObject app, string name)
        {
            var operational = _master.Add("reloadtaskoperational", new JObject());
            // Each reload task gets its own operational record, created first so that its id can
            // be referenced.
            var task = (Guid)_master.Add("reloadtask", new JObject
            {
                ["name"] = name, ["taskType"] = 0, ["enabled"] = true, ["taskSessionTimeout"] = 10, ["maxRetries"] = 0,
                ["app"] = new JObject { ["id"] = app["id"] }, ["operational"] = new JObject { ["id"] = operational["id"] },
                ["customProperties"] = new JArray(), ["tags"] = new JArray()
            })["id"];
            _master.TasksBehindLicenceCheck[task] = true;
            return task;
        }

        [Fact]
        public void StopAbortsTheRunningTask()
        {
            var task = _master.AddProgramTask("sleep", "/bin/sleep", "60");
            // The body is kept raw so the session id can later be searched for in the stored
            // execution sessions.
            var session = Master("POST", $"task/{task}/start/synchronous?userinfo={Admin}").Body;
            // Waits until a result reports the change to Started, so the second start and the stop
            // meet a running task.
            _master.WaitForResults(task, r => Messages(r).Any(m => m.Contains("to Started")));
            // One session per task, kept in the repository while it runs.
            Assert.Equal(Guid.Empty, JToken.Parse(Master("POST", $"task/{task}/start/synchronous?userinfo={Admin}").Body).ToObject<Guid>());
            Assert.Contains(JToken.Parse(session).ToObject<Guid>().ToString(), _master.Repository("GET", "executionsession").Body);

            var stopped = Master("POST", $"task/{task}/stop?userinfo={Admin}");

            // Stop answers 204 with no body; the run then ends as Aborted.
            Assert.Equal(204, stopped.Status);
            _master.WaitForResults(task, r => (int)r["status"] == Aborted);
        }

        [Fact]
        public void ARunPastItsSessionTimeoutIsAborted()
        {
            // The shortest session time-out is one minute (0 counts as 1).
            var task = _master.AddProgramTask("too long", "/bin/sleep", "120");
            // This writes a session time-out of 0 to the repository. The one-second pause gives
            // the master time to take the change before the start.
            _master.Repository("PUT", $"externalprogramtask/{task}", new JObject { ["taskSessionTimeout"] = 0 });
            System.Threading.Thread.Sleep(1000);

            Master("POST", $"task/{task}/start?userinfo={Admin}");

            // The extra argument of 100 lets the wait outlast the one-minute time-out.
            var result = _master.WaitForResults(task, r => (int)r["status"] == Aborted, 100).Single();
            var started = (DateTime)result["startTime"];
            // The abort comes after at least about a minute; the 90-second upper bound leaves
            // slack.
            Assert.InRange(((DateTime)result["stopTime"] - started).TotalSeconds, 59, 90);
        }

        [Fact]
        public void ATimeTriggerStartsItsTaskWhenDueAndRecordsIt()
        {
            var task = _master.AddProgramTask("timed", "/bin/sleep", "1");
            var operational = _master.Add("schemaeventoperational", new JObject { ["timesTriggered"] = 0 });
            // Starting five seconds ahead gives the master time to load the event before it falls
            // due.
            var start = DateTime.UtcNow.AddSeconds(5);
            // A once event at a wall-clock time of New York, a few seconds ahead.
            var local = TimeZoneInfo.ConvertTimeFromUtc(start, TimeZoneInfo.FindSystemTimeZoneById("America/New_York"));
            // The start date is written as New York wall time with no offset, and the format drops
            // fractions of a second.
            _master.Add("schemaevent", new JObject
            {
                ["name"] = "once", ["enabled"] = true, ["eventType"] = 0, ["timeZone"] = "America/New_York", ["daylightSavingTime"] = 0,
                ["startDate"] = local.ToString("yyyy-MM-ddTHH:mm:ss"), ["expirationDate"] = "9999-01-01T00:00:00",
                ["schemaFilterDescription"] = new JArray("* * - * * * * *"), ["incrementDescription"] = "0 0 0 0", ["incrementOption"] = 0,
                ["externalProgramTask"] = new JObject { ["id"] = task }, ["operational"] = new JObject { ["id"] = operational["id"] }
            });

            var result = _master.WaitForResults(task, r => (int)r["status"] == FinishedSuccess).Single();

            // Because the fraction is dropped, the scheduled time can be up to a second earlier
            // than start, hence the one-second allowance.
            Assert.True((DateTime)result["startTime"] >= start.AddSeconds(-1));
            // The event's trigger count is written back on its own and is polled until it reaches
            // 1.
            MasterFixture.WaitFor(() => (int)JObject.Parse(_master.Repository("GET", $"schemaeventoperational/{operational["id"]}").Body)["timesTriggered"] == 1,
                "The event's operational record was not written back");
        }

        /// <summary>A chain (composite event) starting its task when every rule (task, wanted outcome) holds within the time limit.</summary>
        private Guid Chain(int limitSeconds, params (Guid Task, int State)[] rules)
        {
            var chained = _master.AddProgramTask("chained", "/bin/sleep", "1");
            var operational = _master.Add("compositeeventoperational", new JObject { ["timesTriggered"] = 0 });
            // This composite event has eventType 1, a time limit in seconds, and one rule per
            // watched task. Each rule has its own operational record starting at state 0.
            _master.Add("compositeevent", new JObject
            {
                ["name"] = "chain", ["enabled"] = true, ["eventType"] = 1,
                ["timeConstraint"] = new JObject { ["id"] = Guid.NewGuid(), ["days"] = 0, ["hours"] = 0, ["minutes"] = 0, ["seconds"] = limitSeconds },
                ["compositeRules"] = new JArray(rules.Select(rule => new JObject
                {
                    ["id"] = Guid.NewGuid(), ["ruleState"] = rule.State, ["externalProgramTask"] = new JObject { ["id"] = rule.Task },
                    ["operational"] = new JObject { ["id"] = _master.Add("compositeeventruleoperational", new JObject { ["currentState"] = 0 })["id"] }
                })),
                ["externalProgramTask"] = new JObject { ["id"] = chained }, ["operational"] = new JObject { ["id"] = operational["id"] }
            });
            // Gives the master time to load the new event before the test runs the watched tasks.
            System.Threading.Thread.Sleep(2000);
            return chained;
        }

        /// <summary>
        /// Starts the task asynchronously and blocks until a result with the given status appears.
        /// </summary>
        private void Run(Guid task, int status)
        {
            Master("POST", $"task/{task}/start?userinfo={Admin}");
            _master.WaitForResults(task, r => (int)r["status"] == status);
        }

        [Fact]
        public void AChainStartsItsTaskWhenTheWatchedTaskSucceeds()
        {
            var first = _master.AddProgramTask("first", "/bin/sleep", "1");
            var chained = Chain(600, (first, TaskSuccessful));

            Run(first, FinishedSuccess);

            _master.WaitForResults(chained, r => (int)r["status"] == FinishedSuccess);
        }

        [Fact]
        public void AChainNeedsEveryRuleWithinItsTimeLimit()
        {
            var succeeding = _master.AddProgramTask("succeeding", "/bin/sleep", "1");
            var failing = _master.AddProgramTask("failing", "/nonexistent/program", "");
            // With a 4-second limit, the first success goes stale during the 6-second pause, so
            // the failure alone does not fire the chain. The second success, within 4 seconds of
            // the failure, does.
            var chained = Chain(4, (succeeding, TaskSuccessful), (failing, TaskFail));

            Run(succeeding, FinishedSuccess);
            System.Threading.Thread.Sleep(6000);
            Run(failing, FinishedFail);
            Run(succeeding, FinishedSuccess);

            var results = _master.WaitForResults(chained, r => (int)r["status"] == FinishedSuccess);
            // Exactly one chained run shows that the stale success was not counted.
            Assert.Single(results);
        }

        [Fact]
        public void TheMonitorShowsTheSlaveWithItsLoad()
        {
            // The monitor listens on its own port over plain HTTP.
            var slaves = JArray.Parse(MasterFixture.Call("GET", "http://localhost:5252/monitor/slaves").Body);
            var loads = JArray.Parse(MasterFixture.Call("GET", "http://localhost:5252/monitor/slaves/currentload").Body);

            // Exactly one slave is listed, at the slave's HTTPS address.
            Assert.Equal("https://localhost:5151/qss", (string)Assert.Single(slaves)["uri"]);
            Assert.NotNull(Assert.Single(loads));
        }

        [Fact]
        public void ARepositoryChangeReloadsTheTask()
        {
            var task = _master.AddProgramTask("disabled later", "/bin/sleep", "1");
            Master("POST", $"task/{task}/start/synchronous?userinfo={Admin}");
            _master.WaitForResults(task, r => (int)r["status"] == FinishedSuccess);

            // The stand-in posts the change to the master's notifier/notified.
            _master.Repository("PUT", $"externalprogramtask/{task}", new JObject { ["enabled"] = false });
            // Two seconds for the change to reach the master before the next start.
            System.Threading.Thread.Sleep(2000);
            Master("POST", $"task/{task}/start?userinfo={Admin}");

            var refused = _master.WaitForResults(task, r => Messages(r).Contains("Task is disabled")).First(r => Messages(r).Contains("Task is disabled"));
            // The start is recorded as Skipped, with the disabled message, instead of being run.
            Assert.Equal(Skipped, (int)refused["status"]);
        }
    }
}
