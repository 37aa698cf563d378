using System.IO;
using System.Security.Cryptography.X509Certificates;
using static Garvovex.ServiceUtils.Security.Cryptography.RsaHelper;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// Loads a certificate from a file.
    /// </summary>
    public class FileCertificateProvider : ICertificateProvider
    {
        private X509Certificate2 _certificate;

        /// <summary>
        /// Loads a certificate from a file.
        /// It is possible to have more than just a certificate in the file, e.g. a secret key.
        /// </summary>
        /// <param name="filename">name of the file to be loaded.</param>
        /// <param name="password">password to the certificate.</param>
        public FileCertificateProvider(string filename, string password)
        {
            // The certificate is built from an in-memory byte array, so the file can be closed as
            // soon as it has been read.
            using (var stream = OpenFile(filename))
            {
                _certificate = ReadCertificate(stream, password);
            }
        }

        /// <summary>
        /// Loads a certificate from a file.
        /// It is possible to have more than just a certificate in the file, e.g. a secret key.
        /// </summary>
        /// <param name="stream">Stream containing the certificate.</param>
        /// <param name="password">password to the certificate.</param>
        public FileCertificateProvider(Stream stream, string password)
        {
            // The caller keeps ownership of this stream. It is read to its end but not disposed
            // here.
            _certificate = ReadCertificate(stream, password);
        }

        public void SetPrivateKey(string privateKeyPath)
        {
            using (var privateKeyStream = OpenFile(privateKeyPath))
            {
                SetPrivateKey(privateKeyStream);
            }
        }

        public void SetPrivateKey(Stream privateKeyStream)
        {
            // Disposing the StreamReader also disposes the stream that was passed in, unlike the
            // stream constructor.
            using (var reader = new StreamReader(privateKeyStream))
            {
                var rsa = GetRsaPrivateKey(reader);
                // CopyWithPrivateKey returns a new certificate, so the field is replaced and later
                // GetCertificate calls return the copy with the key. The key must match the
                // certificate's public key or the call throws.
                _certificate = _certificate.CopyWithPrivateKey(rsa);
            }
        }

        /// <summary>
        /// The url is ignored. The same certificate is returned for every request.
        /// </summary>
        public X509Certificate2 GetCertificate(string url)
        {
            return _certificate;
        }

        private static Stream OpenFile(string path)
        {
            // FileShare.ReadWrite lets the file open even while another process holds it open for
            // writing.
            return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        private static X509Certificate2 ReadCertificate(Stream stream, string password)
        {
            var certBytes = ReadAllBytes(stream);
            return new X509Certificate2(certBytes, password);
        }

        private static byte[] ReadAllBytes(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[4096];
                // Reading continues until Read returns 0, so a stream that returns short reads is
                // still read completely.
                var read = stream.Read(buffer, 0, 4096);
                while (read > 0)
                {
                    ms.Write(buffer, 0, read);
                    read = stream.Read(buffer, 0, 4096);
                }
                return ms.ToArray();
            }
        }
    }
}
