/*
 * Converts BouncyCastle RSA keys and PEM text into .NET RSA objects, and builds a BouncyCastle RSA
 * decryption engine. RsaParameters is the shared step: it copies the key's big integers as
 * unsigned big-endian bytes into RSAParameters, which the loaders then import. The private-key
 * loaders create an RSACryptoServiceProvider with a fresh named key container on Windows and use
 * RSA.Create elsewhere. PEM input is a key pair, or for the public-key reader, either a key pair
 * or an X.509 certificate.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.X509;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public static class RsaHelper
    {
        public static RSAParameters RsaParameters(this AsymmetricKeyParameter key)
        {
            // Private keys must be in CRT form or the cast fails; public keys carry only the
            // modulus and exponent.
            if (key.IsPrivate)
            {
                // BouncyCastle's Exponent on a private key is the private exponent, so it becomes
                // D, while PublicExponent becomes Exponent.
                var pk = (Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)key;
                return new RSAParameters
                {
                    Modulus = pk.Modulus.ToByteArrayUnsigned(),
                    Exponent = pk.PublicExponent.ToByteArrayUnsigned(),
                    D = pk.Exponent.ToByteArrayUnsigned(),
                    P = pk.P.ToByteArrayUnsigned(),
                    Q = pk.Q.ToByteArrayUnsigned(),
                    DP = pk.DP.ToByteArrayUnsigned(),
                    DQ = pk.DQ.ToByteArrayUnsigned(),
                    InverseQ = pk.QInv.ToByteArrayUnsigned()
                };
            }
            else
            {
                var pk = (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)key;
                return new RSAParameters
                {
                    Modulus = pk.Modulus.ToByteArrayUnsigned(),
                    Exponent = pk.Exponent.ToByteArrayUnsigned()
                };
            }
        }

        /// <summary>
        /// Parses Asymmetric RSA Public Key and returns as RSA.
        /// </summary>
        /// <param name="publicKey">bouncy castle AsymmetricKeyParameter</param>
        /// <returns>System.Security.Cryptography.RSA</returns>
        public static RSA GetRsaPublicKey(AsymmetricKeyParameter publicKey)
        {
            var rsa = RSA.Create();
            rsa.ImportParameters(RsaParameters(publicKey));
            return rsa;
        }

        /// <summary>
        /// Parses Asymmetric RSA Private Key and returns as RSA.
        /// </summary>
        /// <param name="privateKey">bouncy castle AsymmetricKeyParameter</param>
        /// <returns>System.Security.Cryptography.RSA</returns>
        public static RSA GetRsaPrivateKey(AsymmetricKeyParameter privateKey)
        {
            var rp = RsaParameters(privateKey);
            RSA rsa;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Creating RSACryptoServiceProvider prevents .Net framework ECDH operation
                // throwing: "Platform not supported" exception
                rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = Guid.NewGuid().ToString("N") });
            }
            else
            {
                rsa = RSA.Create();
            }

            rsa.ImportParameters(rp);
            return rsa;
        }

        // Parse RSA from a public certificate
        public static RSA GetRsaPublicKey(TextReader reader)
        {
            var rsa = RSA.Create();
            rsa.ImportParameters(GetPublicKeyRsaParameters(reader));
            return rsa;
        }

        // Parse RSA from a private key file
        public static RSA GetRsaPrivateKey(TextReader reader)
        {
            var pemReader = new PemReader(reader);
            // Expects a key-pair PEM; any other object fails the cast.
            var keyFile = (AsymmetricCipherKeyPair)pemReader.ReadObject();
            var rp = RsaParameters(keyFile.Private);
            RSA rsa;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Creating RSACryptoServiceProvider prevents .Net framework ECDH operation
                // throwing: "Platform not supported" exception
                rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = Guid.NewGuid().ToString("N") });
            }
            else
            {
                rsa = RSA.Create();
            }

            rsa.ImportParameters(rp);
            return rsa;
        }

        // Parse RSA private key from a private key file
        public static RSA GetRsaPrivateKey(string keyPath)
        {
            // File.OpenText reads the file as UTF-8, and the reader is closed once parsing
            // returns.
            using (var streamReader = File.OpenText(keyPath))
            {
                return GetRsaPrivateKey(streamReader);
            }
        }

        /// <summary>
        /// Gets an RSA asymmetric block cipher from a StringReader.
        /// </summary>
        /// <param name="reader">TextReader from PEM</param>
        /// <returns>IAsymmetricBlockCipher initialized with the private key</returns>
        public static IAsymmetricBlockCipher GetAsymmetricBlockCipher(StringReader reader)
        {
            var pemReader = new PemReader(reader);
            var keyFile = (AsymmetricCipherKeyPair)pemReader.ReadObject();
            // The null-conditional check catches both a null read and a pair without a private
            // part.
            if (keyFile?.Private == null) throw new ArgumentException("Private key is missing.");
            // Init(false, ...) sets the engine to decrypt with the private key; RsaBlindedEngine
            // blinds the private-key operation.
            var decryptor = new RsaBlindedEngine();
            decryptor.Init(false, keyFile.Private);
            return decryptor;
        }

        private static RSAParameters GetPublicKeyRsaParameters(TextReader reader)
        {
            Object result = new PemReader(reader).ReadObject();
            // A certificate supplies its public key and a key pair supplies its public half;
            // anything else throws ArgumentException.
            if (result is X509Certificate certificate)
            {
                return certificate.GetPublicKey().RsaParameters();
            }

            if (!(result is AsymmetricCipherKeyPair pemKeyPair))
            {
                throw new ArgumentException("Unsupported key format");
            }

            return pemKeyPair.Public.RsaParameters();
        }
    }
}
