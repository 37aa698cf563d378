/*
 * Each call opens its own connection, makes sure the queue table exists and handles at most one
 * row of the topic in a single transaction. The row lock is held for as long as the handler runs,
 * so a slow handler keeps its row hidden from other readers. The handler receives the row's
 * bigserial id as text. Null means no unlocked row was found.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres
{
    /// <summary>
    /// Locks the oldest message of its topic (other readers skip it), runs the handler and
    /// deletes the message in the same transaction; a failing handler leaves it in the table.
    /// </summary>
    public class PostgresMessageReader<T> : IMessageReader<T>
    {
        private readonly EventSourceConfiguration _config;
        private readonly IDbConnectionFactory _connectionFactory;
        private readonly ILogger _logger;
        private readonly string _topic;

        public PostgresMessageReader(EventSourceConfiguration config, IDbConnectionFactory connectionFactory, string topic, ILogger logger)
        {
            _config = config;
            _connectionFactory = connectionFactory;
            _topic = topic;
            _logger = logger;
        }

        public async Task<Message<T>> ProcessMessage(Func<Message<T>, Task> handler, CancellationToken token)
        {
            using (var connection = await _connectionFactory.ConnectAsync(_config.Postgres, token))
            {
                // The setup runs once per table per process; later calls return after an in-memory
                // check.
                await PostgresQueueSchema.EnsureCreated(connection, _config, token);
                var table = PostgresQueueSchema.TableName(_config);

                using (var transaction = await connection.BeginTransactionAsync(token))
                {
                    long id;
                    string payload;
                    using (var select = connection.CreateCommand())
                    {
                        select.Transaction = transaction;
                        // ORDER BY id takes the earliest insert first. SKIP LOCKED hides rows
                        // locked by another reader's open transaction, so the query returns the
                        // next free row or nothing instead of waiting.
                        select.CommandText = $"SELECT id, payload::text FROM {table} WHERE topic = @topic ORDER BY id LIMIT 1 FOR UPDATE SKIP LOCKED;";
                        select.Parameters.AddWithValue("topic", _topic);
                        using (var reader = await select.ExecuteReaderAsync(token))
                        {
                            if (!await reader.ReadAsync(token))
                            {
                                // Returning here disposes the uncommitted transaction, which had
                                // changed nothing.
                                return null;
                            }

                            id = reader.GetInt64(0);
                            payload = reader.GetString(1);
                        }
                    }

                    // A payload that fails to deserialize throws here, before the delete, so the
                    // row stays in the table.
                    var message = new Message<T>(id.ToString(), _topic, JsonConvert.DeserializeObject<T>(payload));
                    _logger.LogDebug("Handling message {id} of topic {topic}.", message.Id, _topic);
                    await handler(message);

                    // The delete is reached only when the handler returned without throwing. If
                    // the commit then fails, the row remains even though the handler already ran.
                    using (var delete = connection.CreateCommand())
                    {
                        delete.Transaction = transaction;
                        delete.CommandText = $"DELETE FROM {table} WHERE id = @id;";
                        delete.Parameters.AddWithValue("id", id);
                        await delete.ExecuteNonQueryAsync(token);
                    }

                    await transaction.CommitAsync(token);
                    return message;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
