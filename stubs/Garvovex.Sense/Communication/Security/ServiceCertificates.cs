// Stand-in for the maker's shared framework: the service's own certificates. The service certificate (with its
// private key) is made once per machine with openssl for this host name and kept as a PKCS#12 file in
// ~/.config/garvovex/certificates (Mono reads the old encryption); it serves TLS listeners and is the client
// certificate towards other services. External certificates are bound to HttpListener ports with httpcfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Garvovex.Sense.Communication.Security.Certificates;

namespace Garvovex.Sense.Communication.Security
{
    public interface ICertificateContainer
    {
        DotNetCert Certificate { get; }
    }

    public partial interface ICertSetup
    {
        ICertificateContainer ServiceContainer { get; }
        ICertificateContainer ClientContainer { get; }

        /// <summary>The certificate with this thumbprint from the user's or machine's store, else the service certificate.</summary>
        DotNetCert GetSslBrowserCert(string thumbprint = null);

        /// <summary>Binds the certificate to the HttpListener port unless a certificate is bound there already.</summary>
        void InstallExternalSSLIfNotPresent(int port, DotNetCert certificate);

        /// <summary>Removes the bindings this process made.</summary>
        void UnbindSslAllPorts();

        /// <summary>Drops the bindings this process made, so they are made again with the current certificates.</summary>
        void UpdateSecurity();
    }

    public partial class CertSetup
    {
        private const string ServiceFile = "service.pfx";
        private const string PasswordFile = "service.pwd";
        private static readonly HashSet<int> _boundPorts = new HashSet<int>();
        private static DotNetCert _serviceCertificate;

        public static string CertificateFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "garvovex", "certificates");

        private sealed class Container : ICertificateContainer
        {
            public DotNetCert Certificate => ServiceCertificate();
        }

        public ICertificateContainer ServiceContainer { get; } = new Container();
        public ICertificateContainer ClientContainer { get; } = new Container();

        private static DotNetCert ServiceCertificate()
        {
            lock (_lock)
            {
                if (_serviceCertificate != null) return _serviceCertificate;
                Directory.CreateDirectory(CertificateFolder);
                var pfx = Path.Combine(CertificateFolder, ServiceFile);
                var pwd = Path.Combine(CertificateFolder, PasswordFile);
                if (!File.Exists(pfx) || !File.Exists(pwd))
                {
                    var password = Guid.NewGuid().ToString("N");
                    MakeCertificate(CertificateFolder, Path.GetFileNameWithoutExtension(ServiceFile), password);
                    File.WriteAllText(pwd, password);
                    File.Delete(Path.Combine(CertificateFolder, "service.key"));
                }
                _serviceCertificate = new DotNetCert(new X509Certificate2(pfx, File.ReadAllText(pwd).Trim(),
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet));
                return _serviceCertificate;
            }
        }

        public DotNetCert GetSslBrowserCert(string thumbprint = null)
        {
            if (!string.IsNullOrEmpty(thumbprint))
            {
                foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
                {
                    using (var store = new X509Store(StoreName.My, location))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)
                            .OfType<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
                        if (found != null) return new DotNetCert(found);
                    }
                }
            }
            return ServiceCertificate();
        }

        public void InstallExternalSSLIfNotPresent(int port, DotNetCert certificate)
        {
            lock (_lock)
            {
                var cer = Path.Combine(BindingFolder, port.ToString(CultureInfo.InvariantCulture) + ".cer");
                if (File.Exists(cer)) return;
                var work = Path.Combine(Path.GetTempPath(), "certsetup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                try
                {
                    var service = ServiceCertificate();
                    string pfx, password;
                    if (certificate == null || certificate.Thumbprint == service.Thumbprint)
                    {
                        pfx = Path.Combine(CertificateFolder, ServiceFile);
                        password = File.ReadAllText(Path.Combine(CertificateFolder, PasswordFile)).Trim();
                    }
                    else
                    {
                        password = Guid.NewGuid().ToString("N");
                        pfx = Path.Combine(work, "external.pfx");
                        File.WriteAllBytes(pfx, certificate.MicrosoftCertificate.Export(X509ContentType.Pkcs12, password));
                    }
                    Run("httpcfg", "-add -port " + port.ToString(CultureInfo.InvariantCulture) + " -p12 \"" + pfx + "\" -pwd " + password, work);
                    _boundPorts.Add(port);
                }
                finally
                {
                    Directory.Delete(work, true);
                }
            }
        }

        public void UnbindSslAllPorts()
        {
            lock (_lock)
            {
                foreach (var port in _boundPorts)
                {
                    foreach (var extension in new[] { ".cer", ".pvk" })
                    {
                        var file = Path.Combine(BindingFolder, port.ToString(CultureInfo.InvariantCulture) + extension);
                        if (File.Exists(file)) File.Delete(file);
                    }
                }
                _boundPorts.Clear();
            }
        }

        public void UpdateSecurity()
        {
            UnbindSslAllPorts();
        }
    }
}

namespace Garvovex.Sense.Common.Security.Certificates
{
    public partial interface ICertificatesInstalled
    {
        void Stop();
    }

    public partial class CertificatesInstalled
    {
        /// <summary>Nothing is being watched here: certificates are made on demand.</summary>
        public void Stop()
        {
        }
    }
}
