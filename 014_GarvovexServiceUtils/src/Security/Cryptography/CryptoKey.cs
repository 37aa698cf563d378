/*
 * Encrypts and decrypts with a BouncyCastle cipher that CipherFactory builds from a random or
 * supplied key. Encryption first prefixes the plaintext with a one-byte length and that many
 * random confounder bytes. It then prepends a SHA-1 checksum and encrypts. When the algorithm
 * needs an IV, it prefixes the output with a one-byte IV length and the IV. Decryption reverses
 * these steps: it splits off the IV and sets it on the factory, decrypts, checks and strips the
 * checksum, then drops the confounder. One lock serialises use of the shared factory and cipher
 * field.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System;
using System.Linq;
using System.Security;
using System.Text;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>
    /// Provides Cryptography key with configurable algorithm
    /// </summary>
    public class CryptoKey : ICryptoKey
    {
        /// <summary>
        /// Guards _cipherFactory.InitializationVector and _cipher, which encrypt and decrypt calls
        /// write.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Name passed to BouncyCastle DigestUtilities; its 20-byte digest forms the checksum
        /// prefix.
        /// </summary>
        private const string ChecksumAlgorithm = "SHA-1";

        private readonly CipherFactory _cipherFactory;
        private IBufferedCipher _cipher;

        /// <summary>
        /// Defaults to AES 256 bit in secure integer counter mode
        /// </summary>
        public CryptoKey() :
            this(new CipherAlgorithmInfo(CipherName.AES, 256, CipherMode.SIC, CipherPadding.None, CipherDigest.None))
        {
        }

        /// <summary>Creates an instance with the specified parameters.</summary>
        /// <param name="algorithmInfo">specifies cipher algorithm and parameters.</param>
        /// <param name="plainTextKey">optional, when used the key will not be calculated</param>
        public CryptoKey(ICipherAlgorithmInfo algorithmInfo, byte[] plainTextKey = null)
        {
            AlgorithmInfo = algorithmInfo;
            // A null key means a fresh random key of BitStrength bits; the default AES-256 gives
            // 32 bytes.
            _cipherFactory = new CipherFactory(AlgorithmInfo, plainTextKey ?? GenerateRandomKey(algorithmInfo));
        }

        /// <summary>
        /// Encrypts the specified plain text.
        /// </summary>
        /// <param name="plaintext">string to be encrypted</param>
        /// <returns>encrypted bytes</returns>
        public byte[] Encrypt(string plaintext)
        {
            // Null text is treated as empty, and the UTF-8 bytes are encrypted.
            return EncryptFromBytes(Encoding.UTF8.GetBytes(plaintext ?? string.Empty));
        }

        /// <summary>
        /// Encrypts the specified plain bytes.
        /// </summary>
        /// <param name="plainBytes">bytes to be encrypted</param>
        /// <returns>encrypted bytes</returns>
        public byte[] EncryptFromBytes(byte[] plainBytes)
        {
            // Clones the input so the caller's array is not modified; null becomes an empty array.
            plainBytes = plainBytes == null ? new byte[0] : (byte[])plainBytes.Clone();
            // With CipherName.None the copy is returned as is, with no confounder or checksum.
            return AlgorithmInfo.Name == CipherName.None ? plainBytes : ProcessBytes(AddConfounder(plainBytes), true);
        }

        public string Decrypt(byte[] bytes)
        {
            var result = DecryptToBytes(bytes);
            return result != null ? Encoding.UTF8.GetString(result) : string.Empty;
        }

        public byte[] DecryptToBytes(byte[] bytes)
        {
            // Null input yields an empty array instead of an exception.
            if (bytes == null)
                return new byte[0];

            var cipherBytes = GetCipherBytes(bytes, out byte[] vector);
            lock (_lockObject)
            {
                // The IV taken from the message is stored on the shared factory inside the lock so
                // that CreateCipher in ProcessBytes uses it; ProcessBytes takes the same lock
                // again, which Monitor allows on the same thread.
                _cipherFactory.InitializationVector = vector;

                return
                    AlgorithmInfo.Name == CipherName.None
                        ? cipherBytes
                        : RemoveConfounder(ProcessBytes(cipherBytes, false));
            }
        }

        private static byte[] GenerateRandomKey(ICipherAlgorithmInfo algorithm)
        {
            // No cipher means no key, so CipherFactory receives an empty array.
            if (algorithm.Name == CipherName.None)
                return new byte[0];

            // The enum name, such as AES, is used as the BouncyCastle generator name.
            CipherKeyGenerator keyGen = GeneratorUtilities.GetKeyGenerator(algorithm.Name.ToString());
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), algorithm.BitStrength));

            return keyGen.GenerateKey();
        }

        private static byte[] StripAndVerifyChecksum(byte[] input)
        {
            // The first GetChecksumLength bytes are the stored checksum; the rest is the
            // plaintext, confounder included.
            var parts = input.Split(GetChecksumLength());
            byte[] originalChecksum = parts.First();
            byte[] originalPlainBytes = parts.Last();
            byte[] calculatedChecksum = CalculateChecksum(originalPlainBytes);

            // A mismatch, for example from a wrong key or altered ciphertext, throws
            // SecurityException instead of returning wrong bytes.
            if (!calculatedChecksum.Matches(originalChecksum))
                throw new SecurityException("Checksum error");
            return originalPlainBytes;
        }

        private static byte[] CalculateChecksum(byte[] input)
        {
            return DigestUtilities.CalculateDigest(ChecksumAlgorithm, input);
        }

        private static int GetChecksumLength()
        {
            return DigestUtilities.GetDigest(ChecksumAlgorithm).GetDigestSize();
        }

        private static byte[] CalculateAndPrependChecksum(byte[] input)
        {
            return CalculateChecksum(input).Concatenate(input);
        }

        private static byte[] RemoveConfounder(byte[] plainBytes)
        {
            // Uses the first byte as the confounder length written by AddConfounder, and keeps
            // what follows that byte and the confounder.
            return plainBytes.Split(plainBytes[0], 1).Last();
        }

        private byte[] GetCipherBytes(byte[] bytes, out byte[] vector)
        {
            // Without an IV the whole input is ciphertext and vector stays null.
            if (!AlgorithmInfo.NeedsInitializationVector)
            {
                vector = null;
                return bytes;
            }

            // The first byte gives the IV length written by ProcessBytes; the IV follows it, and
            // the remaining bytes are ciphertext.
            var parts = bytes.Split(bytes[0], 1);
            vector = parts.First();
            return parts.Last();
        }

        /// <param name="input">bytes to be encrypted/decrypted</param>
        /// <param name="encrypt">Encrypt or decrypt</param>
        /// <returns>encrypted/decrypted bytes</returns>
        private byte[] ProcessBytes(byte[] input, bool encrypt)
        {
            if (input == null)
                input = new byte[0];

            lock (_lockObject)
            {
                // Each call creates a fresh cipher from the factory's current key and IV.
                _cipher = _cipherFactory.CreateCipher(encrypt);

                if (encrypt)
                {
                    // Prepend the calculated checksum of the data to 
                    // allow verification when decrypting.
                    input = CalculateAndPrependChecksum(input);
                }

                // GetOutputSize can overstate the result, for example on decrypt with padding, so
                // the buffer is trimmed below to the count actually written.
                var outputSize = _cipher.GetOutputSize(input.Length);
                var plainBytes = new byte[outputSize];

                var outputLength = _cipher.ProcessBytes(input, 0, input.Length, plainBytes, 0);
                outputLength += _cipher.DoFinal(plainBytes, outputLength);

                if (outputLength < plainBytes.Length)
                {
                    var tmp = new byte[outputLength];
                    Buffer.BlockCopy(plainBytes, 0, tmp, 0, outputLength);

                    plainBytes = tmp;
                }

                if (!encrypt)
                {
                    return StripAndVerifyChecksum(plainBytes);
                }

                // Output layout is IV length byte, then IV, then ciphertext; for example, a
                // 16-byte IV gives 0x10 followed by the 16 IV bytes. The cast to byte limits the
                // IV to 255 bytes.
                return AlgorithmInfo.NeedsInitializationVector ?
                    new[] { (byte)_cipherFactory.InitializationVector.Length }.Concatenate(_cipherFactory.InitializationVector.Concatenate(plainBytes)) :
                    plainBytes;
            }
        }

        private byte[] AddConfounder(byte[] plainBytes)
        {
            var random = new SecureRandom();
            // The confounder length is drawn from half the maximum up to just below the maximum; a
            // maximum of 16 gives 8 to 15 bytes.
            var rndLen = random.Next(AlgorithmInfo.ConfounderMaxLength / 2, AlgorithmInfo.ConfounderMaxLength);
            var result = new byte[(1 + rndLen + plainBytes.Length)];
            // Convert.ToByte throws OverflowException if the length exceeds 255.
            result[0] = Convert.ToByte(rndLen);

            random.NextBytes(result, 1, rndLen);
            plainBytes.CopyTo(result, 1 + rndLen);
            return result;
        }

        /// <summary>
        /// Set once at construction; decides whether data is encrypted at all and whether an IV
        /// prefix is written and read.
        /// </summary>
        public ICipherAlgorithmInfo AlgorithmInfo { get; }
    }
}
