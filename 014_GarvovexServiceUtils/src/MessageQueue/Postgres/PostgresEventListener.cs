/*
 * Keeps one PostgreSQL connection open, LISTENs on the configured channel and forwards each
 * notification's payload, the topic of a new row, to the callback. Before subscribing it makes
 * sure the queue schema exists, and afterwards it stays in WaitAsync until the token is cancelled.
 * The connection is disposed whenever Listen ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres
{
    /// <summary>
    /// LISTENs on the configured channel and reports the topic of each notification.
    /// </summary>
    public class PostgresEventListener : IEventListener
    {
        private readonly EventSourceConfiguration _config;
        private readonly IDbConnectionFactory _connectionFactory;
        private readonly ILogger<PostgresEventListener> _logger;

        public PostgresEventListener(EventSourceConfiguration config, IDbConnectionFactory connectionFactory, ILogger<PostgresEventListener> logger)
        {
            _config = config;
            _connectionFactory = connectionFactory;
            _logger = logger;
        }

        public async Task Listen(Action<string> onNotification, CancellationToken token)
        {
            using (var connection = await _connectionFactory.ConnectAsync(_config.Postgres, token))
            {
                await PostgresQueueSchema.EnsureCreated(connection, _config, token);

                // Npgsql raises Notification while the connection reads from the server, so the
                // callback runs from inside the WaitAsync loop below.
                connection.Notification += (sender, args) => onNotification(args.Payload);
                using (var command = connection.CreateCommand())
                {
                    // The channel is quoted as an identifier, so it keeps its case and may contain
                    // any characters.
                    command.CommandText = $"LISTEN {PostgresQueueSchema.Quote(_config.Channel)};";
                    await command.ExecuteNonQueryAsync(token);
                }

                _logger.LogDebug("Listening on channel {channel}.", _config.Channel);
                while (!token.IsCancellationRequested)
                {
                    await connection.WaitAsync(token);
                }

                // The loop only exits once cancellation is requested, so Listen never completes
                // normally; it ends with OperationCanceledException or another exception.
                token.ThrowIfCancellationRequested();
            }
        }
    }
}
