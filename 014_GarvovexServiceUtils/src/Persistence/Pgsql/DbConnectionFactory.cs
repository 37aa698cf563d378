/*
 * Creates and opens PostgreSQL connections from a PostgresConfiguration. Create builds the
 * connection string with the factory's Cipher and Debug settings, records it in ConnectionString,
 * and attaches a certificate validation callback when a validator is available and security is
 * enabled. ConnectAsync wraps Create and opens the connection through DbConnectionHandler, under
 * an exponential retry policy when the configuration defines one and a no-op policy otherwise.
 * Each Create overwrites the stored configuration, connection string and validator, so these
 * always reflect the latest call.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Npgsql;
using Polly;

using Garvovex.ServiceUtils.Persistence.Configuration;
using Garvovex.ServiceUtils.Security.Cryptography;
using Garvovex.ServiceUtils.Services;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Persistence.Pgsql
{
    public partial class DbConnectionFactory : IDbConnectionFactory
    {
        /// <summary>
        /// Set only by the two-argument constructor.
        /// </summary>
        private readonly CertificatesProviderService _certificateProvider;

        private readonly ILogger<DbConnectionFactory> _logger;
        private readonly ILogger<DbConnectionStringBuilder> _buildLogger;

        private PostgresConfiguration _configuration;

        private ICertificateValidator _validator;

        public DbConnectionFactory(CertificatesProviderService certificateProvider, ILoggerFactory loggerFactory)
            : this(loggerFactory)
        {
            _certificateProvider = certificateProvider;
        }
        
        public DbConnectionFactory(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<DbConnectionFactory>();
            _buildLogger = loggerFactory.CreateLogger<DbConnectionStringBuilder>();
        }

        /// <summary>
        /// Write-only from outside and handed to the string builder by Create, so it must be set
        /// before Create or ConnectAsync runs.
        /// </summary>
        public ISimpleDataCipher Cipher { private get; set; }

        public bool Debug { private get; set; }

        public string ConnectionString { get; private set; }

        public async Task<NpgsqlConnection> ConnectAsync(PostgresConfiguration configuration, CancellationToken token, ICertificateValidator validator = null)
        {
            // Example: MaxRetries 3 with RetryTimeMs 100 allows up to four open attempts, with
            // waits of 200, 400 and 800 ms.
            IAsyncPolicy<NpgsqlConnection> policy = configuration.ConnectionRetryPolicy is not null
                ? ConnectionRetryPolicy.Create(
                    configuration.ConnectionRetryPolicy.MaxRetries,
                    configuration.ConnectionRetryPolicy.RetryTimeMs,
                    onRetry: (retryCount, maxRetries, exception) => _logger.LogInformation("Retry attempt: {retryCount}/{maxRetries}. Previous result: {result}.", retryCount, maxRetries, exception.Message)
                )
                : Policy.NoOpAsync<NpgsqlConnection>();

            var helper = new DbConnectionHandler(policy);

            // The same connection object is opened again on each retry attempt.
            return await helper.ConnectAsync(Create(configuration, token, validator), token);
        }

        public NpgsqlConnection Create(PostgresConfiguration configuration, CancellationToken token, ICertificateValidator validator = null)
        {
            _configuration = configuration;

            var builder = new DbConnectionStringBuilder(configuration, _buildLogger)
            {
                Cipher = Cipher,
                Debug = Debug
            };

            ConnectionString = builder.Build();

            // A validator passed by the caller takes precedence over the factory's own.
            _validator = validator ?? GetCertificateValidator();
            // The callback captures this local, so a later Create that replaces _validator does
            // not change validation for this connection.
            var connectionValidator = _validator;

            if (_validator is null)
            {
                return new NpgsqlConnection(ConnectionString);
            }

            // A validator alone is not enough; the callback is attached only when Security.Enable
            // is set, the same condition under which the builder adds Ssl Mode=Require.
            if (_configuration.Security != null && _configuration.Security.Enable)
            {
               return new NpgsqlConnection(ConnectionString)
               {
                   UserCertificateValidationCallback = (_, cert, chain, errors) => connectionValidator.Validate(cert, chain, errors)
               };
            }

            return new NpgsqlConnection(ConnectionString);
        }
    }

    /// <summary>
    /// Opens a connection under the given policy and returns it once open; the policy decides which
    /// failures are retried and how long to wait between attempts.
    /// </summary>
    public class DbConnectionHandler
    {
        private readonly IAsyncPolicy<NpgsqlConnection> _policy;

        public DbConnectionHandler(IAsyncPolicy<NpgsqlConnection> policy)
        {
            _policy = policy;
        }

        public async Task<NpgsqlConnection> ConnectAsync(string connectionString, CancellationToken token)
        {
            // Wraps the raw string in a new connection and opens it through the policy overload
            // below.
            return await ConnectAsync(new NpgsqlConnection(connectionString), token);
        }

        public async Task<NpgsqlConnection> ConnectAsync(NpgsqlConnection connection, CancellationToken token)
        {
            return await _policy.ExecuteAsync(async ct => { await connection.OpenAsync(ct); return connection; }, token);
        }
        
    }
}
