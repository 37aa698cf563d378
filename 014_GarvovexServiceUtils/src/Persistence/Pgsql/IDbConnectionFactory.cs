using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Persistence.Pgsql
{
    public interface IDbConnectionFactory
    {
        string ConnectionString { get; }

        /// <summary>
        /// Creates and opens a connection, retrying as the configuration's retry policy says.
        /// </summary>
        Task<NpgsqlConnection> ConnectAsync(PostgresConfiguration configuration, CancellationToken token, ICertificateValidator validator = null);

        /// <summary>
        /// Creates a connection that is not opened yet.
        /// </summary>
        NpgsqlConnection Create(PostgresConfiguration configuration, CancellationToken token, ICertificateValidator validator = null);
    }
}
