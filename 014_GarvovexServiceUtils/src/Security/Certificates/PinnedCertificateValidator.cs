/*
 * Decides whether to accept a server certificate by checking that its chain ends in a root whose
 * thumbprint equals the one a per-URL provider returns. Each public overload leads into the
 * private Validate. Along the way, X509Certificate is converted to X509Certificate2 and a raw
 * X509Chain is wrapped in X509ChainWrapper. The chain-only overloads pass an empty URL to the
 * provider. When the platform reports chain errors, the chain is rebuilt with the pinned root in
 * its extra store and revocation checks off, and a small set of leftover statuses is tolerated.
 * Each rejection is logged before false is returned.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// Validates that the X509 chain is valid, that the root matches the set root certificate.
    /// </summary>
    public class PinnedCertificateValidator : ICertificateValidator
    {
        /// <summary>
        /// Called with the request URL, or an empty string, to get the root to pin; the result is
        /// cast to X509Certificate2, so it must be that type.
        /// </summary>
        private readonly Func<string, X509Certificate> _trustedRootCertificateProvider;
        private readonly ILogger _logger;

        public PinnedCertificateValidator(Func<string, X509Certificate> trustedRootCertificateProvider)
        {
            _trustedRootCertificateProvider = trustedRootCertificateProvider;
            _logger = LoggingProvider.CreateLogger<PinnedCertificateValidator>();
        }

        /// <summary>
        /// Binds the provider's GetCertificate method as the URL-to-root function.
        /// </summary>
        public PinnedCertificateValidator(ICertificateProvider trustedRootCertificateProvider)
            : this(trustedRootCertificateProvider.GetCertificate)
        {
        }

        public bool Validate(HttpRequestMessage message, X509Certificate2 cert, IX509ChainWrapper chain, SslPolicyErrors errors)
        {
            return Validate(message.RequestUri.ToString(), cert, chain, errors);
        }

        public bool Validate(HttpRequestMessage message, X509Certificate cert, IX509ChainWrapper chain, SslPolicyErrors errors)
        {
            return Validate(message.RequestUri.ToString(), new X509Certificate2(cert), chain, errors);
        }

        public bool Validate(X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors)
        {
            // No request is available here, so the root provider receives string.Empty.
            return Validate(string.Empty, cert, new X509ChainWrapper(chain), errors);
        }

        public bool Validate(X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return Validate(new X509Certificate2(cert), chain, errors);
        }

        private bool Validate(string url, X509Certificate2 cert, IX509ChainWrapper chain, SslPolicyErrors errors)
        {
            // A missing certificate or a host-name mismatch goes straight to the logged rejection;
            // only chain errors reach the pinning logic.
            if (!errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable) &&
                !errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                var trustedRoot = (X509Certificate2)_trustedRootCertificateProvider(url);

                if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
                {
                    // Adding the pinned root as an extra store lets Build reach it even if the
                    // machine's store lacks it; revocation is turned off so no revocation statuses
                    // are added.
                    chain.ChainPolicy.ExtraStore.Add(trustedRoot);
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.Build(cert);
                }

                // Accepted statuses are: none; exactly UntrustedRoot; or UntrustedRoot then
                // InvalidBasicConstraints, in that order. Any other status, or these two in the
                // other order, falls through to rejection.
                if (chain.ChainStatus.Length == 0 || (chain.ChainStatus.Length == 1 &&
                                                      chain.ChainStatus[0].Status ==
                                                      X509ChainStatusFlags.UntrustedRoot) ||
                    (chain.ChainStatus.Length == 2 &&
                     chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot &&
                     chain.ChainStatus[1].Status == X509ChainStatusFlags.InvalidBasicConstraints))
                {
                    // The last chain element is the root; for example, a chain of leaf,
                    // intermediate and root reads index 2.
                    var serverRoot = chain.ChainElements[chain.ChainElements.Length - 1].Certificate;
                    if (serverRoot.Thumbprint != trustedRoot.Thumbprint)
                    {
                        _logger.LogError(
                            "Failed to validate server certificate for request: {request_uri}. The root certificate in the X509 chain did not match the trusted root certificate. Root thumbprint: {root_thumbprint}. Trusted root thumbprint: {trusted_root_thumbprint}",
                            url,
                            serverRoot.Thumbprint,
                            trustedRoot.Thumbprint
                        );
                        return false;
                    }

                    return true;
                }
            }

            // Logs the policy flags and each chain status with its text, then rejects.
            _logger.LogError(
                "Failed to validate server certificate for request: {request_uri}. SSL Policy Errors: {ssl_policy_errors}. X509 Chain Status: {x509_chain_status}",
                url,
                errors,
                chain.ChainStatus.Select(status => new { status.Status, status.StatusInformation })
            );
            return false;
        }
    }
}
