/*
 * Recovers a CryptoKey from a certificate that carries a symmetric key and an algorithm name in
 * two extensions, each RSA-encrypted. ToBytes unwraps an extension's DER octet string.
 * GetSecretsKey decrypts both values with the given PEM private key, parses the algorithm name and
 * builds the CryptoKey from the decrypted key.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509.Extension;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>
    /// Extension methods for X509 classes
    /// </summary>
    public static class X509Extensions
    {
        /// <summary>
        /// Get bytes from <see cref="X509Extension"/>
        /// </summary>
        /// <param name="ext">Certificate extension</param>
        /// <returns>An array of bytes</returns>
        public static byte[] ToBytes(this X509Extension ext)
        {
            // RawData is wrapped so FromExtensionValue can decode the inner ASN.1 object; anything
            // other than an octet string is rejected.
            var octetString = X509ExtensionUtilities.FromExtensionValue(new DerOctetString(ext.RawData));

            if (!(octetString is DerOctetString) )
                throw new ArgumentException();

            return (((DerOctetString)octetString).GetOctets());
        }

        public static CryptoKey GetSecretsKey(this X509Certificate2 cert, string privateKey)
        {
            // Both extensions must be present; the collection indexer returns null for a missing
            // OID.
            var secretKeyExt = cert.Extensions["1.3.6.1.5.5.7.13.1"];
            var algorithmNameExt = cert.Extensions["1.3.6.1.5.5.7.13.2"];

            var blockCipher = RsaHelper.GetAsymmetricBlockCipher(new StringReader(privateKey));
            var algorithmInfo = ToBytes(algorithmNameExt);
            // ProcessBlock decrypts the whole value as a single RSA block, so the value must fit
            // one block of the key.
            var decryptedAlgorithmName = Encoding.UTF8.GetString(blockCipher.ProcessBlock(algorithmInfo, 0, algorithmInfo.Length));

            var cryptoAlgorithmInfo = AlgorithmParser.Parse(decryptedAlgorithmName);
            var generatedSymmetricKey = ToBytes(secretKeyExt);

            var secretKey = blockCipher.ProcessBlock(generatedSymmetricKey, 0, generatedSymmetricKey.Length);

            // The decrypted bytes become the key, so no random key is generated.
            return new CryptoKey(cryptoAlgorithmInfo, secretKey);
        }
    }
}
