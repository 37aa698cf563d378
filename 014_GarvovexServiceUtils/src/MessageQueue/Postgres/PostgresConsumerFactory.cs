/*
 * Assembles a MessageConsumer for one topic from a PostgresMessageReader of that topic, a wait
 * interval taken from NotificationTimeoutSeconds, the parallelism limit, a logger and a
 * FailureHandler using the configured MaxRetries.
 */
using System;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres
{
    /// <summary>
    /// Creates the consumer of one topic, reading the PostgreSQL message table.
    /// </summary>
    public class PostgresConsumerFactory : IConsumerFactory
    {
        private readonly EventSourceConfiguration _config;
        private readonly IDbConnectionFactory _connectionFactory;
        private readonly ILoggerFactory _loggerFactory;

        public PostgresConsumerFactory(EventSourceConfiguration config, IDbConnectionFactory connectionFactory, ILoggerFactory loggerFactory)
        {
            _config = config;
            _connectionFactory = connectionFactory;
            _loggerFactory = loggerFactory;
        }

        public MessageConsumer<T> Create<T>(string topic)
        {
            // The reader and the consumer share this one logger, categorised as
            // MessageConsumer<T>.
            var logger = _loggerFactory.CreateLogger<MessageConsumer<T>>();
            // MaxParallelConsumptions is clamped to at least 1, so 0 or -3 passes 1. Each call
            // creates its own FailureHandler, so failure counts are kept per consumer.
            return new MessageConsumer<T>(
                new PostgresMessageReader<T>(_config, _connectionFactory, topic, logger),
                topic,
                TimeSpan.FromSeconds(_config.NotificationTimeoutSeconds),
                Math.Max(1, _config.MaxParallelConsumptions),
                logger,
                new FailureHandler(_config.MaxRetries));
        }
    }
}
