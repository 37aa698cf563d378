/*
 * Publishes this proxy's browser SSL certificate to the repository service through asynchronous
 * REST calls. StoreCertificate first fetches all proxy service certificates and finds the one
 * whose proxy service ID matches the settings. It then either posts a new record or puts the
 * existing one with the new certificate. A failure at any stage is only written to the system log;
 * nothing is thrown or returned to the caller, and the success callbacks do nothing.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Proxy.Communication.Rest;
using Proxy.Core;
using Proxy.Domain.Model;
using Garvovex.Sense.Logging;

namespace Proxy.Settings
{
    public class ProxyServiceCertificateHelper : IProxyServiceCertificateHelper
    {
        private readonly IQrsRestClient _qrsRestClient;
        private readonly IQSLog _systemLog;

        public ProxyServiceCertificateHelper(Func<Uri, IQrsRestClient> qrsRestClientProvider, IQSLogManager logManager)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }

            if (qrsRestClientProvider == null)
            {
                throw new ArgumentNullException(nameof(qrsRestClientProvider));
            }
            _qrsRestClient = qrsRestClientProvider.Invoke(new UriBuilder(Uri.UriSchemeHttps, "localhost", 4242).Uri);
            _systemLog = logManager.GetLogger(Facility.System, GetType());
        }

        /// <summary>
        /// Returns before the calls complete. proxySettings is captured by the callback and read
        /// only when the certificate list arrives.
        /// </summary>
        public void StoreCertificate(IProxySettings proxySettings)
        {
            _qrsRestClient.GetProxyServiceCertificates(new AsyncHandler<ProxyServiceCertificate[]>(
                (proxyCertificates =>
                {
                    // Export with X509ContentType.Cert yields the DER bytes of the public
                    // certificate without the private key, which are then Base64-encoded.
                    string certAsBase64 = Convert.ToBase64String((proxySettings.SslBrowserCert.MicrosoftCertificate).Export(X509ContentType.Cert));
                    // If several records match the ID, only the first is updated.
                    ProxyServiceCertificate existingCertificate = proxyCertificates.FirstOrDefault(x => x.ProxyService.ID == proxySettings.ProxyService.ID);

                    if (existingCertificate == null)
                    {
                        existingCertificate = new ProxyServiceCertificate
                        {
                            X509Certificate = certAsBase64,
                            ProxyService = proxySettings.ProxyService,
                        };
                        _qrsRestClient.PostProxyServiceCertificate(new AsyncHandler<ProxyServiceCertificate>(
                            (proxyCert =>
                            {

                            }), (exception) =>
                            {
                                _systemLog.Error("Could not store proxy certificate. Please restart Garvovex Sense Proxy", exception);
                            }
                        ), existingCertificate);
                    }
                    else
                    {
                        // Only the certificate text changes; every other field of the fetched
                        // record is sent back as received.
                        existingCertificate.X509Certificate = certAsBase64;
                        _qrsRestClient.PutProxyServiceCertificate(new AsyncHandler<ProxyServiceCertificate>(
                            (proxyCert =>
                            {

                            }), (exception) =>
                            {
                                _systemLog.Error("Could not update proxy certificate. Please restart Garvovex Sense Proxy", exception);
                            }
                        ), existingCertificate);
                    }
                }),
                (exception =>
                {
                    _systemLog.Error("Could not retrieve proxy certificates from database. Please restart Garvovex Sense Proxy", exception);
                })
            ));
        }
    }
}
