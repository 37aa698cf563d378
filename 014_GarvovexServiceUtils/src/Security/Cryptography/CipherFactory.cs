/*
 * Builds BouncyCastle ciphers that are already initialised. For symmetric modes that need an IV,
 * an encrypting cipher gets a new random IV stored in InitializationVector. The caller must
 * therefore read the IV after creating an encrypting cipher and set it before creating a
 * decrypting one. The RSA path uses the public key to encrypt and the private key to decrypt.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>
    /// Creates initialised BouncyCastle ciphers for a key: symmetric ones from a secret key,
    /// asymmetric ones from a key pair.
    /// </summary>
    public class CipherFactory
    {
        private readonly ICipherAlgorithmInfo _info;
        private readonly byte[] _key;
        private readonly AsymmetricCipherKeyPair _keyPair;

        public CipherFactory(ICipherAlgorithmInfo info, byte[] key)
        {
            _info = info;
            _key = key;
        }

        public CipherFactory(ICipherAlgorithmInfo info, AsymmetricCipherKeyPair keyPair)
        {
            _info = info;
            _keyPair = keyPair;
        }

        /// <summary>
        /// Set before decrypting to the vector read from the data; encrypting sets a new random one.
        /// </summary>
        public byte[] InitializationVector { get; set; }

        public IBufferedCipher CreateCipher(bool encrypt)
        {
            // The name is Name/Mode/Padding, so AES with CBC and PKCS7 gives
            // "AES/CBC/PKCS7Padding". The key size comes from the key bytes, not from BitStrength.
            var cipher = CipherUtilities.GetCipher($"{_info.Name}/{ModeName()}/{PaddingName()}");
            ICipherParameters parameters = new KeyParameter(_key);

            if (_info.NeedsInitializationVector)
            {
                if (encrypt)
                {
                    // The IV is one block long, 16 bytes for AES.
                    InitializationVector = new byte[cipher.GetBlockSize()];
                    new SecureRandom().NextBytes(InitializationVector);
                }
                else if (InitializationVector == null)
                {
                    throw new InvalidOperationException("Initialization vector is missing");
                }

                parameters = new ParametersWithIV(parameters, InitializationVector);
            }

            cipher.Init(encrypt, parameters);
            return cipher;
        }

        public IAsymmetricBlockCipher CreateAsymmetricBlockCipher(bool encrypt)
        {
            if (_keyPair == null)
            {
                throw new InvalidOperationException("No key pair is available");
            }

            IAsymmetricBlockCipher cipher = new RsaBlindedEngine();
            switch (_info.Padding)
            {
                case CipherPadding.PKCS1:
                    // A padding other than PKCS1 or OAEP leaves the bare blinded RSA engine.
                    cipher = new Pkcs1Encoding(cipher);
                    break;
                case CipherPadding.OAEP:
                    cipher = new OaepEncoding(cipher);
                    break;
            }

            cipher.Init(encrypt, encrypt ? _keyPair.Public : _keyPair.Private);
            return cipher;
        }

        /// <summary>
        /// None maps to upper-case NONE; every other mode uses its enum name as written, such as
        /// CBC or SIC.
        /// </summary>
        private string ModeName() => _info.Mode == CipherMode.None ? "NONE" : _info.Mode.ToString();

        private string PaddingName()
        {
            switch (_info.Padding)
            {
                case CipherPadding.None:
                    return "NoPadding";
                case CipherPadding.PKCS7:
                    return "PKCS7Padding";
                case CipherPadding.PKCS1:
                    return "PKCS1Padding";
                default:
                    // Of the defined members, only OAEP reaches this branch.
                    return "OAEPPadding";
            }
        }
    }
}
