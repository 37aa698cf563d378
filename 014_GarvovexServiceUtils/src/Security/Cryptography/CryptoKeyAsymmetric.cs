/*
 * Encrypts and decrypts strings and byte arrays with an asymmetric key pair held by a
 * CipherFactory. The constructor uses a supplied key pair, generates a random one through
 * BouncyCastle, or converts the RSA private key of a certificate from the local machine's personal
 * store into BouncyCastle parameters. Each call either passes bytes through unchanged when the
 * algorithm name is None, or goes to ProcessBytes. ProcessBytes takes a lock, asks the factory for
 * a fresh engine for that direction, and feeds it the input one block at a time.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Text;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>
    /// Provides CryptoKeyAsymmetric key with configurable algorithm
    /// </summary>
    public class CryptoKeyAsymmetric : ICryptoKey
    {
        /// <summary>
        /// Serializes ProcessBytes so the shared _cipher field is assigned and used by one caller
        /// at a time.
        /// </summary>
        private readonly object _lockObject = new object();

        private readonly CipherFactory _cipherFactory;
        /// <summary>
        /// Reassigned on every ProcessBytes call and only read inside the lock.
        /// </summary>
        private IAsymmetricBlockCipher _cipher;
        /// <summary>
        /// Defaults to CryptoKeyAsymmetric RSA 2048 bits with OAEP (SHA-1) padding
        /// </summary>
        public CryptoKeyAsymmetric() : this(new CipherAlgorithmInfo(CipherName.RSA, 2048, CipherMode.None, CipherPadding.OAEP, CipherDigest.SHA1))
        {
        }

        /// <summary>Creates an instance with the specified parameters.</summary>
        /// <param name="algorithmInfo">specifies CryptoKeyAsymmetric algorithm and parameters.</param>
        /// <param name="plainTextKey">optional, when used the key will not be calculated</param>
        /// <param name="useRandomKeyGenerator">optional, if true, generate a random key without using a certificate</param>
        public CryptoKeyAsymmetric(ICipherAlgorithmInfo algorithmInfo, AsymmetricCipherKeyPair plainTextKey = null, bool useRandomKeyGenerator = false)
        {
            AlgorithmInfo = algorithmInfo;
            // An explicit key pair takes precedence over both generation paths; when the name is
            // None, both generators return null, so the factory receives a null pair.
            var keyPair = plainTextKey ?? (useRandomKeyGenerator
                ? GenerateRandomKeyPair(algorithmInfo)
                : GenerateKeyPairFromCertificate(algorithmInfo));

            _cipherFactory = new CipherFactory(AlgorithmInfo, keyPair);
        }

        /// <summary>
        /// Encrypts the specified plain text.
        /// </summary>
        /// <param name="plaintext">string to be encrypted</param>
        /// <returns>encrypted bytes</returns>
        public byte[] Encrypt(string plaintext)
        {
            // A null string is treated as empty, so it is still encrypted rather than failing.
            return EncryptFromBytes(Encoding.UTF8.GetBytes(plaintext ?? string.Empty));
        }

        /// <summary>
        /// Encrypts the specified plain bytes.
        /// </summary>
        /// <param name="plainBytes">bytes to be encrypted</param>
        /// <returns>encrypted bytes</returns>
        public byte[] EncryptFromBytes(byte[] plainBytes)
        {
            // Copying means the None pass-through returns a new array, so callers who change the
            // result do not change their input.
            plainBytes = plainBytes == null ? new byte[0] : (byte[])plainBytes.Clone();
            return AlgorithmInfo.Name == CipherName.None ? plainBytes : ProcessBytes(plainBytes, true);
        }

        /// <summary>
        /// Decodes the decrypted bytes as UTF-8, the same encoding Encrypt uses.
        /// </summary>
        public string Decrypt(byte[] bytes)
        {
            var result = DecryptToBytes(bytes);
            return result != null ? Encoding.UTF8.GetString(result) : string.Empty;
        }

        public byte[] DecryptToBytes(byte[] bytes)
        {
            if (bytes == null)
                return new byte[0];
            
            // Unlike EncryptFromBytes, the None case returns the caller's own array without
            // copying.
            return
                AlgorithmInfo.Name == CipherName.None
                    ? bytes
                    : ProcessBytes(bytes, false);
        }

        /// <summary>
        /// Splits the input into chunks of the engine's input block size and concatenates each
        /// block's output. For example, with a reported size of 214 and 500 input bytes, blocks of
        /// 214, 214 and 72 bytes are processed. When decrypting, the ciphertext must be whole
        /// concatenated output blocks so that each chunk lines up with one encrypted block.
        /// </summary>
        private static List<byte> GetCipheredData(byte[] cipherTextBytes, IAsymmetricBlockCipher eng)
        {
            int len = cipherTextBytes.Length;
            int size = eng.GetInputBlockSize();
            var plainList = new List<byte>();
            for (int j = 0; j < len;)
            {
                // Only the last chunk can be shorter than a full block.
                int stop = Math.Min(size, len - j);
                plainList.AddRange(eng.ProcessBlock(cipherTextBytes, j, stop));
                j = j + size;
            }
            return plainList;
        }

        private static AsymmetricCipherKeyPair GenerateKeyPairFromCertificate(ICipherAlgorithmInfo algorithm)
        {
            if (algorithm.Name == CipherName.None)
                return null;
            return GetCertKeys();
        }

        private static AsymmetricCipherKeyPair GenerateRandomKeyPair(ICipherAlgorithmInfo algorithm)
        {
            if (algorithm.Name == CipherName.None)
                return null;
            // The enum text of the algorithm name is used as the BouncyCastle generator name, and
            // BitStrength sets the key size, such as 2048 for the default RSA.
            IAsymmetricCipherKeyPairGenerator keyGen = GeneratorUtilities.GetKeyPairGenerator(algorithm.Name.ToString());
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), algorithm.BitStrength));
            return keyGen.GenerateKeyPair();
        }

        private static AsymmetricCipherKeyPair GetCertKeys()
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection colls = FindSenseCertByType(true);
            // Takes the first certificate whose subject equals the string exactly; a subject with
            // extra attributes or different spacing is not matched.
            foreach (var sslCert in colls)
            {
                if (sslCert.Subject.Equals("CN=GarvovexServiceCluster"))
                {
                    cert = sslCert;
                    break;
                }
            }
            // Without a matching certificate that carries a private key, no key pair is produced.
            if (cert == null || !cert.HasPrivateKey) { return null; }
            System.Security.Cryptography.RSA key = (System.Security.Cryptography.RSA)cert.PrivateKey;
            // ExportParameters(true) includes the private components that GetRsaKeyPair needs for
            // D, P, Q and the CRT values.
            return GetRsaKeyPair(key.ExportParameters(true));
        }

        private static AsymmetricCipherKeyPair GetRsaKeyPair(System.Security.Cryptography.RSAParameters rp)
        {
            // Sign value 1 reads the big-endian byte arrays as positive numbers, whatever the high
            // bit of the first byte.
            Org.BouncyCastle.Math.BigInteger modulus = new Org.BouncyCastle.Math.BigInteger(1, rp.Modulus);
            Org.BouncyCastle.Math.BigInteger exponent = new Org.BouncyCastle.Math.BigInteger(1, rp.Exponent);
            // false marks this as a public key holding only the modulus and public exponent.
            var pubKey = new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, modulus, exponent);
            var privKey = new Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters(
                modulus,
                exponent,
                new Org.BouncyCastle.Math.BigInteger(1, rp.D),
                new Org.BouncyCastle.Math.BigInteger(1, rp.P),
                new Org.BouncyCastle.Math.BigInteger(1, rp.Q),
                new Org.BouncyCastle.Math.BigInteger(1, rp.DP),
                new Org.BouncyCastle.Math.BigInteger(1, rp.DQ),
                new Org.BouncyCastle.Math.BigInteger(1, rp.InverseQ));
            return new AsymmetricCipherKeyPair(pubKey, privKey);
        }

        private static System.Security.Cryptography.X509Certificates.X509Certificate2Collection FindSenseCertByType(bool onlyValid)
        {
            // OpenExistingOnly makes opening fail, rather than create the store, if it does not
            // exist.
            using (var store = new System.Security.Cryptography.X509Certificates.X509Store(
                System.Security.Cryptography.X509Certificates.StoreName.My,
                System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly))
            {
                // Certificates are matched by extension identifier, and onlyValid keeps only those
                // that pass validity checks.
                return store.Certificates.Find(
                     System.Security.Cryptography.X509Certificates.X509FindType.FindByExtension,
                    "1.3.6.1.5.5.7.13.3",
                    onlyValid);
            }
        }

        /// <param name="input">bytes to be encrypted/decrypted</param>
        /// <param name="encrypt">Encrypt or decrypt</param>
        /// <returns>encrypted/decrypted bytes</returns>
        private byte[] ProcessBytes(byte[] input, bool encrypt)
        {
            // Guards direct callers; the public methods already replace null.
            if (input == null)
                input = new byte[0];

            lock (_lockObject)
            {
                // A new engine is requested on each call with the direction flag, so the engine
                // always matches the requested operation.
                _cipher = _cipherFactory.CreateAsymmetricBlockCipher(encrypt);
                
                return GetCipheredData(input, _cipher).ToArray();
            }
        }

        /// <summary>
        /// Set once in the constructor; its Name decides between pass-through and real processing.
        /// </summary>
        public ICipherAlgorithmInfo AlgorithmInfo { get; }
    }
}
