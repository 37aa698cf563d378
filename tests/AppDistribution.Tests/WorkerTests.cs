/*
 * Checks the distribution status rows, the PostgreSQL message queue and the advisory notification
 * lock, all against the shared service fixture's PostgreSQL settings. Each queue test builds its
 * own MessageQueue from a listener and a consumer factory over one configuration. It subscribes to
 * app.update through StartWithHandler, which polls until the queue has created its table. It then
 * writes rows straight into that table with Insert and polls with Scalar until delivery or removal
 * shows. Each queue test uses its own table in the mq_test schema, so rows of one test are never
 * seen by another. The lock test holds a first run open on a TaskCompletionSource so that a
 * second, concurrent call can be observed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppDistributionService.Model;
using AppDistributionService.Notifications.Model;
using AppDistributionService.Workflow.Locking;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Garvovex.ServiceUtils.MessageQueue;
using Garvovex.ServiceUtils.MessageQueue.Postgres;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Xunit;

namespace AppDistribution.Tests
{
    /// <summary>
    /// The jobs behind the licence check: status rows of a sync, the PostgreSQL message queue that
    /// brings app.update notifications, and the advisory lock they are handled under.
    /// </summary>
    [Collection("service")]
    public class WorkerTests
    {
        /// <summary>
        /// Shared through the "service" collection, so every test class in that collection sees the
        /// same Postgres settings and status manager.
        /// </summary>
        private readonly ServiceFixture _service;

        public WorkerTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task StatusRow_FollowsSyncAndIsRequeuedOnNextSync()
        {
            // Fresh ids per run, because Initialize reuses an existing row for the same app and
            // deployment, so fixed ids would pick up rows from earlier runs.
            var appId = Guid.NewGuid();
            var deploymentId = Guid.NewGuid();
            var manager = _service.StatusManager;

            // Initialize returns the row's id, and a new row starts as Queued.
            var id = await manager.Initialize(appId, deploymentId, "app", "deployment");
            Assert.Equal(DistributionStatus.Queued, (await manager.GetDistributionStatus(id)).DistributionStatus);

            await manager.Start(id);
            // A null error message is stored as an empty string, as the assertion below requires.
            await manager.Fail(id, deploymentId, null);
            var failed = await manager.GetDistributionStatus(id);
            Assert.Equal(DistributionStatus.Failure, failed.DistributionStatus);
            Assert.Equal("", failed.ErrorMessage);

            // The next sync of the same app and deployment reuses the row.
            Assert.Equal(id, await manager.Initialize(appId, deploymentId, "app renamed", "deployment"));
            // Start on the reused row moves it out of Failure again before Finish.
            await manager.Start(id);
            await manager.Finish(id);
            var done = await manager.GetDistributionStatus(id);
            Assert.Equal(DistributionStatus.Success, done.DistributionStatus);
            Assert.Equal("app renamed", done.SourceAppName);
            // Finish clears the empty error left by the earlier failure to null.
            Assert.Null(done.ErrorMessage);

            // After Purge the id is unknown: reads give null and Start throws ArgumentException.
            await manager.Purge(appId, deploymentId);
            Assert.Null(await manager.GetDistributionStatus(id));
            await Assert.ThrowsAsync<ArgumentException>(() => manager.Start(id));
        }

        [Fact]
        public async Task MessageQueue_DeliversInsertedMessageOnceAndRemovesIt()
        {
            var config = QueueConfiguration(maxRetries: 3);
            // The handler runs on the queue's own threads while the test reads, hence a
            // thread-safe collection.
            var received = new ConcurrentQueue<Message<UpdateNotificationsEvent>>();
            using (var queue = CreateQueue(config))
            {
                await StartWithHandler(queue, config, message =>
                {
                    received.Enqueue(message);
                    return Task.CompletedTask;
                });

                var appId = Guid.NewGuid().ToString();
                // The doubled braces escape the interpolation, giving
                // {"entityId":"<id>","changeType":"Update"}. entityId arrives as
                // Payload.ResourceId and "Update" as ChangeType.Update.
                await Insert(config, "app.update", $"{{\"entityId\":\"{appId}\",\"changeType\":\"Update\"}}");
                var otherTopic = "other." + appId;
                // The topic includes the run's id, so the count of exactly one below is not
                // disturbed by rows from earlier runs.
                await Insert(config, otherTopic, "{}");

                // Delivery and removal of the row are polled separately: the handler can have seen
                // the message while the row still exists.
                await ServiceFixture.WaitFor(() => Task.FromResult(received.Any(m => m.Payload.ResourceId == appId)));
                await ServiceFixture.WaitFor(async () => await Scalar<long>(config, "SELECT count(*) FROM \"mq_test\".\"messages\" WHERE topic = 'app.update'") == 0);
                // Assert.Single proves the message was handed over exactly once, not once per
                // poll.
                Assert.Single(received, m => m.Payload.ResourceId == appId);
                Assert.Equal(ChangeType.Update, received.Single(m => m.Payload.ResourceId == appId).Payload.ChangeType);
                // A topic nobody subscribed to stays in the table.
                Assert.Equal(1L, await Scalar<long>(config, "SELECT count(*) FROM \"mq_test\".\"messages\" WHERE topic = @topic", otherTopic));
            }
        }

        [Fact]
        public async Task MessageQueue_StoppedAndStartedAgainDeliversToItsSubscribers()
        {
            var config = QueueConfiguration(maxRetries: 3);
            // A separate table keeps this test's queue from consuming rows of the other queue
            // tests.
            config.Table = "restarted";
            var received = new ConcurrentQueue<Message<UpdateNotificationsEvent>>();
            using (var queue = CreateQueue(config))
            {
                await StartWithHandler(queue, config, message =>
                {
                    received.Enqueue(message);
                    return Task.CompletedTask;
                });
                // No Subscribe follows the restart, so delivery below shows that the handler
                // registered before Stop survives Stop and Start on the same instance.
                queue.Stop();
                queue.Start();

                var appId = Guid.NewGuid().ToString();
                // changeType is left out; only the resource id is checked.
                await Insert(config, "app.update", $"{{\"entityId\":\"{appId}\"}}");
                await ServiceFixture.WaitFor(() => Task.FromResult(received.Any(m => m.Payload.ResourceId == appId)));
            }
        }

        [Fact]
        public async Task MessageQueue_FailingHandlerIsRetriedThenMessageGivenUp()
        {
            // With maxRetries 2 the handler runs three times: the first attempt plus two retries,
            // after which the row is removed.
            var config = QueueConfiguration(maxRetries: 2);
            config.Table = "failing";
            var attempts = 0;
            using (var queue = CreateQueue(config))
            {
                await StartWithHandler(queue, config, message =>
                {
                    // Interlocked, because the attempts happen on the queue's threads.
                    Interlocked.Increment(ref attempts);
                    throw new InvalidOperationException("handler failed");
                });
                await Insert(config, "app.update", $"{{\"entityId\":\"{Guid.NewGuid()}\"}}");

                // Only this test writes to the "failing" table, so an empty table means the
                // message was given up and deleted.
                await ServiceFixture.WaitFor(async () => await Scalar<long>(config, "SELECT count(*) FROM \"mq_test\".\"failing\"") == 0);
                // Two failures keep the message, the third gives it up.
                Assert.Equal(3, attempts);
            }
        }

        [Fact]
        public async Task NotificationLock_SkipsSecondUpdateOfSameAppWhileFirstRuns()
        {
            // The lock is built directly over the fixture's PostgreSQL settings, outside any
            // service host.
            var config = new AdvisoryLockConfiguration { Postgres = _service.Postgres };
            var notificationLock = new PgsqlAdvisoryNotificationLock(new DbConnectionFactory(NullLoggerFactory.Instance), config, NullLogger<INotificationLock>.Instance);
            // A random GUID resource id, so the lock key cannot clash with other tests or runs.
            var payload = new UpdateNotificationsEvent { ResourceId = Guid.NewGuid().ToString() };
            var release = new TaskCompletionSource<bool>();
            var runs = 0;

            // Not awaited: the first call keeps the lock until release is completed.
            var first = notificationLock.Lock(async () => { Interlocked.Increment(ref runs); await release.Task; }, payload, CancellationToken.None);
            // Waiting for the first action to run makes sure the lock is held before the second
            // call.
            await ServiceFixture.WaitFor(() => Task.FromResult(Volatile.Read(ref runs) == 1));
            // A second Lock on the same resource returns false at once and does not run its
            // action.
            Assert.False(await notificationLock.Lock(() => { Interlocked.Increment(ref runs); return Task.CompletedTask; }, payload, CancellationToken.None));
            release.SetResult(true);
            // The first call reports true once its action has finished.
            Assert.True(await first);
            Assert.Equal(1, runs);

            // A resource id that is no GUID is reported handled without running.
            Assert.True(await notificationLock.Lock(() => { Interlocked.Increment(ref runs); return Task.CompletedTask; }, new UpdateNotificationsEvent { ResourceId = "no-guid" }, CancellationToken.None));
            // runs is still 1, so the action given with "no-guid" was never called.
            Assert.Equal(1, runs);
        }

        /// <summary>
        /// Schema and channel are shared by all queue tests; each test that needs its own table
        /// sets Table after this.
        /// </summary>
        private EventSourceConfiguration QueueConfiguration(int maxRetries) => new EventSourceConfiguration
        {
            Postgres = _service.Postgres,
            Schema = "mq_test",
            Channel = "mq_test",
            NotificationTimeoutSeconds = 1,
            MaxRetries = maxRetries
        };

        /// <summary>
        /// Listener and consumer factory are built over the same configuration, so both work on the
        /// same schema, table and channel.
        /// </summary>
        private static MessageQueue CreateQueue(EventSourceConfiguration config)
        {
            var factory = new DbConnectionFactory(NullLoggerFactory.Instance);
            return new MessageQueue(NullLogger<MessageQueue>.Instance,
                new PostgresEventListener(config, factory, NullLogger<PostgresEventListener>.Instance),
                new PostgresConsumerFactory(config, new DbConnectionFactory(NullLoggerFactory.Instance), NullLoggerFactory.Instance));
        }

        /// <summary>Starts the queue with one app.update handler and waits until the queue has made its table.</summary>
        private static async Task StartWithHandler(MessageQueue queue, EventSourceConfiguration config, Func<Message<UpdateNotificationsEvent>, Task> handler)
        {
            // The handler is subscribed after Start. The wait for the table matters because Insert
            // would fail on a table the queue has not created yet.
            queue.Start();
            queue.Subscribe("app.update", handler);
            // to_regclass gives NULL for a relation that does not exist, so the query yields a
            // boolean.
            await ServiceFixture.WaitFor(async () => await Scalar<bool>(config, $"SELECT to_regclass('\"{config.Schema}\".\"{config.Table}\"') IS NOT NULL"));
        }

        private static async Task Insert(EventSourceConfiguration config, string topic, string payload)
        {
            // A new connection per call, independent of the queue's own connections.
            using (var connection = await new DbConnectionFactory(NullLoggerFactory.Instance).ConnectAsync(config.Postgres, CancellationToken.None))
            using (var command = new NpgsqlCommand($"INSERT INTO \"{config.Schema}\".\"{config.Table}\" (topic, payload) VALUES (@topic, @payload::jsonb)", connection))
            {
                command.Parameters.AddWithValue("topic", topic);
                // The payload is bound as text and cast to jsonb in the SQL.
                command.Parameters.AddWithValue("payload", payload);
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Shared reader for single values. count(*) comes back as bigint, hence
        /// Scalar&lt;long&gt;, and the to_regclass check as boolean.
        /// </summary>
        private static async Task<T> Scalar<T>(EventSourceConfiguration config, string sql, string topic = null)
        {
            using (var connection = await new DbConnectionFactory(NullLoggerFactory.Instance).ConnectAsync(config.Postgres, CancellationToken.None))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                // @topic is always bound, and a missing topic becomes DBNull.Value, the ADO.NET
                // form of SQL NULL.
                command.Parameters.AddWithValue("topic", (object)topic ?? DBNull.Value);
                return (T)await command.ExecuteScalarAsync();
            }
        }
    }
}
