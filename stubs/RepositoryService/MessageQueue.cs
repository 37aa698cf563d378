// Stand-in for the repository service: the writer side of the PostgreSQL message queue that the app
// distribution service (008) reads through 014's consumer. A changed entity that a `notification/mq`
// subscription asks for becomes one row (topic, JSON payload) in message_queue.messages; the table's
// trigger notifies the channel `message_queue` with the topic. The table, function and trigger are made
// here too (same definition as 014's), so messages can be written before the service has started.
using System;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace RepositoryService
{
    public sealed class MessageQueue
    {
        private const string Schema = "\"message_queue\"";
        private const string Table = Schema + ".\"messages\"";

        private readonly string _connectionString;
        private readonly ILogger _log;

        public MessageQueue(string connectionString, ILogger log)
        {
            _connectionString = connectionString;
            _log = log;
            using var connection = Open();
            using var command = new NpgsqlCommand(
                $"CREATE SCHEMA IF NOT EXISTS {Schema};" +
                $"CREATE TABLE IF NOT EXISTS {Table} (id bigserial PRIMARY KEY, topic text NOT NULL, payload jsonb NOT NULL, created timestamptz NOT NULL DEFAULT now());" +
                $"CREATE OR REPLACE FUNCTION {Schema}.\"messages_notify\"() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN PERFORM pg_notify('message_queue', NEW.topic); RETURN NEW; END $$;" +
                $"CREATE OR REPLACE TRIGGER \"messages_notify\" AFTER INSERT ON {Table} FOR EACH ROW EXECUTE FUNCTION {Schema}.\"messages_notify\"();",
                connection);
            command.ExecuteNonQuery();
        }

        /// <summary>Inserts one message; the trigger announces it on the channel.</summary>
        public void Write(string topic, JsonObject payload)
        {
            using var connection = Open();
            using var command = new NpgsqlCommand($"INSERT INTO {Table} (topic, payload) VALUES (@topic, @payload)", connection);
            command.Parameters.AddWithValue("topic", topic);
            command.Parameters.AddWithValue("payload", NpgsqlDbType.Jsonb, payload.ToJsonString());
            command.ExecuteNonQuery();
            _log.LogInformation("MQ message {Topic} written: {Payload}", topic, payload.ToJsonString());
        }

        private NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(_connectionString);
            connection.Open();
            return connection;
        }
    }
}
