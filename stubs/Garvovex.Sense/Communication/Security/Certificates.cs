// Stand-in for the maker's shared framework: the service's SSL certificates. Under Mono an HttpListener serves
// HTTPS on a port once a certificate is bound to it as ~/.config/.mono/httplistener/PORT.cer and PORT.pvk (what
// `httpcfg -add -port PORT -p12 FILE.pfx -pwd PW` writes); a self-made certificate for localhost is made with
// openssl (PKCS#12 with the old encryption Mono reads) and bound with httpcfg.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.Sense.Communication.Security
{
    public partial interface ICertSetup
    {
        void InstallSSLIfNotPresent(int port);
    }

    public partial class CertSetup : ICertSetup
    {
        private static readonly object _lock = new object();

        public static string BindingFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".mono", "httplistener");

        public void InstallSSLIfNotPresent(int port)
        {
            lock (_lock)
            {
                var cer = Path.Combine(BindingFolder, port.ToString(CultureInfo.InvariantCulture) + ".cer");
                if (File.Exists(cer)) return;
                var work = Path.Combine(Path.GetTempPath(), "certsetup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                try
                {
                    var password = Guid.NewGuid().ToString("N");
                    MakeCertificate(work, "cert", password);
                    Run("httpcfg", "-add -port " + port.ToString(CultureInfo.InvariantCulture) + " -p12 cert.pfx -pwd " + password, work);
                }
                finally
                {
                    Directory.Delete(work, true);
                }
            }
        }

        /// <summary>
        /// Makes a self-signed certificate for localhost in FOLDER as NAME.pem, its key as NAME.key and both as NAME.pfx
        /// (PKCS#12 with the old encryption Mono reads). Mono's HttpListener joins a bound certificate to its key with
        /// CopyWithPrivateKey, which leaves out the key of about one in twenty-five that openssl makes, and the port
        /// then drops every connection: such a key is made again.
        /// </summary>
        private static void MakeCertificate(string folder, string name, string password)
        {
            X509Certificate2 certificate;
            do
            {
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost " +
                    "-addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout " + name + ".key -out " + name + ".pem", folder);
                Run("openssl", "pkcs12 -export -in " + name + ".pem -inkey " + name + ".key -out " + name + ".pfx -passout pass:" + password +
                    " -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", folder);
                certificate = new X509Certificate2(Path.Combine(folder, name + ".pfx"), password, X509KeyStorageFlags.Exportable);
            }
            while (!new X509Certificate2(certificate.RawData).CopyWithPrivateKey(certificate.GetRSAPrivateKey()).HasPrivateKey);
        }

        private static void Run(string program, string arguments, string folder)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(program + " failed: " + error.Result);
                }
            }
        }
    }
}

namespace Garvovex.Sense.Common.Security.Certificates
{
    /// <summary>Tells when the service's certificates are in place; here they are made per port by ICertSetup,
    /// so the event is raised at once.</summary>
    public partial interface ICertificatesInstalled
    {
        event EventHandler CertificatesInstalledEventHandler;
        void Start();
    }

    public partial class CertificatesInstalled : ICertificatesInstalled
    {
        public event EventHandler CertificatesInstalledEventHandler;

        public void Start()
        {
            CertificatesInstalledEventHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}
