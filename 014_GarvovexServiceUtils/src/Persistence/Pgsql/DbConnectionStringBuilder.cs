/*
 * Turns a PostgresConfiguration into an Npgsql connection string. UseConfig validates the
 * configuration and overlays its non-null values onto the current properties, so a later call
 * changes only what it sets, except SslEnable, which it always recomputes. Build starts from the
 * host, port, database and username text and appends the password, pool size and SSL mode when
 * they are set. Outside debug mode the password is base64-decoded, decrypted when a cipher is set,
 * and read as UTF-16.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Security.Cryptography;
using System.Text;

using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Security.Cryptography;

namespace Garvovex.ServiceUtils.Persistence.Pgsql
{
    public class DbConnectionStringBuilder
    {
        private readonly ILogger<DbConnectionStringBuilder> _logger;

        public string Database { get; set; }
        public ISimpleDataCipher Cipher { get; set; }
        public bool Debug { get; set; }
        public bool SslEnable { get; set; }
        public string Host { get; set; }
        public int? Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int? ConnectionPoolSize { get; set; }
        
        public DbConnectionStringBuilder(PostgresConfiguration config, ILogger<DbConnectionStringBuilder> logger = null)
        {
            // Falls back to a logger from LoggingProvider when none is given.
            _logger = logger ?? LoggingProvider.CreateLogger<DbConnectionStringBuilder>();
            
            UseConfig(config);
        }

        public DbConnectionStringBuilder UseConfig(PostgresConfiguration config)
        {
            config.Validate();
            
            Host = config.Host ?? Host;
            Port = config.Port is not null ? config.Port : Port;
            Database = config.Database ?? Database;
            Username = config.Username ?? Username;
            Password = config.Password ?? Password;
            ConnectionPoolSize = config.ConnectionPoolSize is not null ? config.ConnectionPoolSize : ConnectionPoolSize;
            // Not overlaid: a config without Security turns SSL off even if an earlier config
            // turned it on.
            SslEnable = config.Security != null && config.Security.Enable;

            return this;
        }

        public string Build()
        {
            // Example: host "db", port 5432, database "app", user "svc", pool 20 and SSL on give
            // host=db;port=5432;database=app;username=svc, then the password entry, then ;maximum
            // pool size=20;Ssl Mode=Require. A null Port leaves "port=" empty.
            var connectionString = ToString();

            if (!string.IsNullOrWhiteSpace(Password))
            {
                // Npgsql's builder renders the password key and value, quoting the value when it
                // contains characters such as ';'.
                connectionString = $"{connectionString};{new NpgsqlConnectionStringBuilder { Password = GetPassword(Password, Debug) }.ConnectionString}";
            }

            if (ConnectionPoolSize != null)
            {
                connectionString += $";maximum pool size={ConnectionPoolSize}";
            }

            if (!SslEnable)
            {
                return connectionString;
            }

            connectionString += ";Ssl Mode=Require";

            return connectionString;
        }

        public override string ToString() => $"host={Host};port={Port};database={Database};username={Username}";

        /// <summary>
        /// In debug mode the stored text is the password itself. Otherwise it is base64-decoded
        /// (bad input throws FormatException), decrypted when a cipher is set, and decoded as
        /// UTF-16 little-endian; a failed decrypt logs only the exception message and rethrows.
        /// </summary>
        private string GetPassword(string password, bool debug)
        {
            if (debug)
            {
                return password;
            }

            var encodedPassword = Convert.FromBase64String(password);

            if (Cipher is not null)
            {
                 try
                 {
                    // If Decrypt returns null, the base64-decoded bytes are used as they are.
                    var passwordBytes = Cipher?.Decrypt(encodedPassword) ?? encodedPassword;
                    return Encoding.Unicode.GetString(passwordBytes);
                 }
                 catch(CryptographicException exception)
                 {
                    _logger.LogError("Password decryption failed: {message}", exception.Message);
                    throw;
                 }
            }
            else
            {
                return Encoding.Unicode.GetString(encodedPassword);
            }
        }
    }
}
