using Garvovex.ServiceUtils.Configuration;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration
{
    /// <summary>
    /// Where the message table lives, which channel announces new rows, and how messages are
    /// consumed.
    /// </summary>
    public class EventSourceConfiguration
    {
        public PostgresConfiguration Postgres { get; set; } = new PostgresConfiguration();

        public string Schema { get; set; } = "message_queue";

        public string Table { get; set; } = "messages";

        /// <summary>
        /// The LISTEN/NOTIFY channel; each notification carries the topic of the new message.
        /// </summary>
        public string Channel { get; set; } = "message_queue";

        /// <summary>
        /// Consumers look for messages at least this often even when no notification came.
        /// </summary>
        public int NotificationTimeoutSeconds { get; set; } = 30;

        public int MaxParallelConsumptions { get; set; } = 1;

        /// <summary>
        /// Failed handlings of one message before it is given up.
        /// </summary>
        public int MaxRetries { get; set; } = 3;
    }
}
