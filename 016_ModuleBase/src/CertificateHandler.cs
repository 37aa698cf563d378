/*
 * Locates X.509 certificates in the Windows certificate stores. The service certificate comes from
 * the local machine's personal store and its subject must be the machine's DNS host name; the
 * client certificate comes from the current user's store. Candidates come from a thumbprint search
 * when a thumbprint is given, otherwise from a search for the extension in the class constant, and
 * are then narrowed to an exact subject match.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace ModuleBase
{
    public static class CertificateHandler
    {
        private const string QV_CERT_EXTENSION_OID = "1.3.6.1.5.5.7.13.3";

        /// <summary>
        /// Resolves "localhost" through DNS and returns the host name; RESTHost uses the same call
        /// for the listener URI host, so the certificate subject and the URL agree.
        /// </summary>
        public static string GetMachineName()
        {
            return Dns.GetHostEntry(new Uri("http://localhost").DnsSafeHost).HostName;
        }
        
        public static X509Certificate2 FindServiceCert(string thumbprint)
        {
            string serviceMachineName = GetMachineName();
            return FindCert(StoreName.My, StoreLocation.LocalMachine, serviceMachineName, thumbprint);
        }

        public static X509Certificate2 FindClientCertificate()
        {
            return FindCert(StoreName.My, StoreLocation.CurrentUser, "GarvovexClient");
        }

        private static X509Certificate2 FindCert(StoreName storeName, StoreLocation storeLocation, string certName, string thumbprint = "")
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            // Passing true as validOnly returns only certificates that pass chain validation, so
            // an expired or untrusted certificate is not found; a null thumbprint also takes the
            // extension branch.
            X509Certificate2Collection certificates = string.IsNullOrEmpty(thumbprint) ?
                store.Certificates.Find(X509FindType.FindByExtension, QV_CERT_EXTENSION_OID, true) :
                store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);

            // Find only certs matching our cert name
            IList<X509Certificate2> foundCerts = new List<X509Certificate2>();
            foreach (X509Certificate2 certificate in certificates)
            {
                // The subject must be exactly "CN=" plus the name, ignoring case, so a subject
                // with further fields such as "CN=host, O=x" does not match.
                if (string.Equals(certificate.Subject, "CN=" + certName, StringComparison.OrdinalIgnoreCase))
                {
                    foundCerts.Add(certificate);
                }
            }

            if (foundCerts.Count == 0)
            {
                return null;
            }
            // With several matches, the first in store order is used after the warning.
            if (foundCerts.Count > 1)
            {
                Console.WriteLine(@"Warning: more than one certificate for <" + certName + @"> found");
            }

            X509Certificate2 result = foundCerts[0];
            store.Close();
            return result;
        }
    }
}
