/*
 * Creates the schema, the message table, the notify function and the AFTER INSERT trigger the
 * first time each table is used in the process. Tables already set up are remembered in a static
 * set guarded by a semaphore. Quote double-quotes identifiers, and TableName gives the quoted
 * schema.table used in every statement.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres
{
    /// <summary>
    /// The message table: one row per message (topic, JSON payload), and a trigger that notifies
    /// the channel with the topic of every inserted row. Writers only insert rows.
    /// </summary>
    internal static class PostgresQueueSchema
    {
        private static readonly SemaphoreSlim Lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keys are quoted table names. The set lives per process, so another process runs the
        /// idempotent setup statements again.
        /// </summary>
        private static readonly HashSet<string> Created = new HashSet<string>();

        public static string TableName(EventSourceConfiguration config) => $"{Quote(config.Schema)}.{Quote(config.Table)}";

        public static async Task EnsureCreated(NpgsqlConnection connection, EventSourceConfiguration config, CancellationToken token)
        {
            var table = TableName(config);
            // Serialises the setup so only one caller runs the DDL at a time; it also guards the
            // HashSet, which is not thread-safe.
            await Lock.WaitAsync(token);
            try
            {
                if (Created.Contains(table))
                {
                    return;
                }

                var function = $"{Quote(config.Schema)}.{Quote(config.Table + "_notify")}";
                // The channel is placed inside a string literal in the function body, so single
                // quotes are doubled; O'x becomes O''x.
                var channel = config.Channel.Replace("'", "''");
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        $"CREATE SCHEMA IF NOT EXISTS {Quote(config.Schema)};" +
                        $"CREATE TABLE IF NOT EXISTS {table} (id bigserial PRIMARY KEY, topic text NOT NULL, payload jsonb NOT NULL, created timestamptz NOT NULL DEFAULT now());" +
                        $"CREATE OR REPLACE FUNCTION {function}() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN PERFORM pg_notify('{channel}', NEW.topic); RETURN NEW; END $$;" +
                        $"CREATE OR REPLACE TRIGGER {Quote(config.Table + "_notify")} AFTER INSERT ON {table} FOR EACH ROW EXECUTE FUNCTION {function}();";
                    await command.ExecuteNonQueryAsync(token);
                }

                // The table is recorded only after the statements succeeded, so after a failure
                // the next call tries again.
                Created.Add(table);
            }
            finally
            {
                Lock.Release();
            }
        }

        /// <summary>
        /// Doubles embedded double quotes and wraps the result in them, so a"b becomes "a""b".
        /// </summary>
        public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }
}
