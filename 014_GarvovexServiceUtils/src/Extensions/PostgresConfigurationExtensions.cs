/*
 * Merges two Postgres settings objects field by field into a new object, leaving both inputs
 * unchanged.
 */
using Garvovex.ServiceUtils.Configuration;

namespace Garvovex.ServiceUtils.Extensions
{
    public static class PostgresConfigurationExtensions
    {
        /// <summary>
        /// Each field keeps the value from config and takes amendmentConfig's only when config's is
        /// null; e.g. config Host "db1", Port null with amendment Host "db2", Port 5432 gives Host
        /// "db1", Port 5432.
        /// </summary>
        public static PostgresConfiguration Add(this PostgresConfiguration config, PostgresConfiguration amendmentConfig)
        {
            return new PostgresConfiguration
            {
                Host = config.Host ?? amendmentConfig.Host,
                Port = config.Port ?? amendmentConfig.Port,
                Database = config.Database ?? amendmentConfig.Database,
                Username = config.Username ?? amendmentConfig.Username,
                Password = config.Password ?? amendmentConfig.Password,
                Security = config.Security ?? amendmentConfig.Security,
                ConnectionPoolSize = config.ConnectionPoolSize ?? amendmentConfig.ConnectionPoolSize,
                ConnectionRetryPolicy = config.ConnectionRetryPolicy ?? amendmentConfig.ConnectionRetryPolicy
            };
        }
    }
}
