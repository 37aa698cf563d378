/*
 * Runs a notification's work only while holding a Postgres transaction-level advisory lock on a
 * 64-bit key made from the resource's GUID, so processes sharing the database handle one resource
 * at a time. Lock records the resource in an in-process map, opens a connection and a transaction,
 * and polls CreatePgsqlAdvisoryLock until it wins the lock. It then runs the callback and commits.
 * The lock ends with the transaction, so either commit or rollback releases it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using AppDistributionService.Extensions;
using AppDistributionService.Model;
using AppDistributionService.Notifications.Model;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using Garvovex.ServiceUtils.Persistence.Pgsql;

namespace AppDistributionService.Workflow.Locking
{
    public class PgsqlAdvisoryNotificationLock : INotificationLock
    {
        /// <summary>
        /// Maps each resource id being handled in this process to its lock key; TryAdd on this map
        /// is the first, in-process guard before the database lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _appNotificationBookkeping;
        private readonly AdvisoryLockConfiguration _config;
        private readonly IDbConnectionFactory _connectionFactory;
        private readonly TimeSpan _lockWaiTimeSpan;
        private readonly ILogger<INotificationLock> _logger;

        public PgsqlAdvisoryNotificationLock(IDbConnectionFactory connectionFactory, AdvisoryLockConfiguration config, ILogger<INotificationLock> logger)
        {
            _connectionFactory = connectionFactory;
            _config = config;
            _logger = logger;
            _lockWaiTimeSpan = TimeSpan.FromSeconds(10);
            _appNotificationBookkeping = new ConcurrentDictionary<string, long>();
        }

        /// <summary>
        /// Returns true when the callback ran and committed, and also when the resource id is not a
        /// GUID and nothing ran. Returns false only for a skipped update notification. Exceptions
        /// from the callback or the lock are logged and rethrown.
        /// </summary>
        public async Task<bool> Lock(Func<Task> notification, NotificationEventPayload payload, CancellationToken cancellationToken)
        {
            try
            {
                if (!ConvertGuidToInt64Key(payload, out var key))
                {
                    _logger.LogError("Notification will not be processed due to flawed resource id {resourceId}", payload.ResourceId);
                    return true;
                }

                // Only update notifications are dropped, reported as not run, when the same resource
                // is already in progress here; other types go on to wait on the database lock.
                if (!_appNotificationBookkeping.TryAdd(payload.ResourceId, key) && payload is UpdateNotificationsEvent)
                {
                    _logger.LogInformation("ADS is busy processing the same entity {key} for another notification, exit locking", payload.ResourceId);
                    return false;
                }

                // The connection and transaction stay open for the whole callback because the
                // advisory lock lives exactly as long as the transaction.
                using (var connection = await _connectionFactory.ConnectAsync(
                        _config.Postgres, cancellationToken))
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        await CreatePgsqlAdvisoryLock(connection, key, cancellationToken);

                        try
                        {
                            await notification();
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "Failed to process notification {resource_id}. Reason: {e}", payload.ResourceId, e.Message);

                            // Rethrowing skips the commit, so disposing the transaction rolls it
                            // back and frees the lock.
                            throw;
                        }

                        _logger.LogInformation("Notification for app {app} processed.", payload.ResourceId);

                        await transaction.CommitAsync(cancellationToken);

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Advisory lock failed for notification {payload_ResourceId}", payload.ResourceId);

                throw;
            }
            finally
            {
                // Runs on every exit from the try, dropping the resource from the in-process map
                // so a later notification for it passes TryAdd.
                _appNotificationBookkeping.TryRemove(payload.ResourceId, out var keyValue);
                _logger.LogDebug("Removing {key} from bookkeeping after processing notification.", keyValue);
            }
        }

        /// <summary>
        /// Accepts only a ResourceId that parses as a GUID; any other text, null included, yields
        /// key 0 and false, which Lock treats as done without running the callback.
        /// </summary>
        private bool ConvertGuidToInt64Key(NotificationEventPayload payload, out long key)
        {
            if (Guid.TryParse(payload.ResourceId, out var resource))
            {
                key = resource.ToInt64();
                _logger.LogDebug("Converted ResourceId to Int64 value {key} for locking", key);
            }
            else
            {
                _logger.LogError("Could not convert resourceId {id} (Expected a valid GUID) to int64 value.",
                    payload.ResourceId);

                key = 0;

                return false;
            }

            return true;
        }

        private async Task CreatePgsqlAdvisoryLock(NpgsqlConnection connection, long key, CancellationToken cancellationToken)
        {
            try
            {
                // Retry to do a pg_try lock on key until (first) available, thus ordinary non-blocking query
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = $@"SELECT pg_try_advisory_xact_lock(:key);";
                        command.Parameters.Add("key", NpgsqlDbType.Bigint).Value = key;

                        // A null scalar counts as not acquired; on true the loop ends with the
                        // lock held by the caller's transaction.
                        if ((bool)(await command.ExecuteScalarAsync(cancellationToken) ?? false))
                        {
                            _logger.LogDebug("Acquired advisory lock on {key}", key);

                            break;
                        }
                    }

                    _logger.LogInformation("Another ADS is busy processing the same entity {key} for another notification. Retry in {sec} seconds.",
                        key, _lockWaiTimeSpan.Seconds);
                    await Task.Delay(_lockWaiTimeSpan, cancellationToken);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to acquire advisory lock on {key}. Reason: {message}", key, e.Message);

                throw;
            }
        }
    }
}
