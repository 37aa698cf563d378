using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Persistence.Pgsql
{
    public partial class DbConnectionFactory
    {
        /// <summary>
        /// A configured root certificate pins the server's chain to it; without one there is no
        /// validator and Npgsql's own checks apply.
        /// </summary>
        private ICertificateValidator GetCertificateValidator()
        {
            var rootCertificate = _configuration?.Security?.RootCertificate;
            if (rootCertificate == null || string.IsNullOrWhiteSpace(rootCertificate.Path))
            {
                return null;
            }

            var provider = _certificateProvider?.GetProvider(rootCertificate) ?? rootCertificate.CreateProvider();
            return new PinnedCertificateValidator(provider);
        }
    }
}
