/*
 * Connection settings checked by the Postgres Validate overload in ConfigurationExtensions; Port
 * and ConnectionPoolSize are nullable, so absent values stay null rather than zero.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public class PostgresConfiguration
    {
        public string Host { get; set; }

        public int? Port { get; set; }

        public string Database { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public int? ConnectionPoolSize { get; set; }

        public SecurityConfiguration Security { get; set; }

        public RetryPolicyConfiguration ConnectionRetryPolicy { get; set; }
    }
}
