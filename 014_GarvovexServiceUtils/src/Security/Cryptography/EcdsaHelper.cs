/*
 * Turns PEM text into .NET ECDsa objects for the JWS ES algorithms. BouncyCastle's PemReader
 * parses the key. The point coordinates, and for private keys the scalar, are copied into
 * ECParameters with the curve that GetNamedCurve picks from the JwsAlgorithm. The parameters are
 * then validated and passed to ECDsa.Create.
 */
using Jose;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Utilities;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public static class EcdsaHelper
    {
        /// <summary>
        /// Generate an ECDsa private key
        /// </summary>
        /// <param name="reader">TextReader from key</param>
        /// <param name="alg">JwsAlgorithm to use (ES256, ES384 or ES512)</param>
        /// <returns>ECDsa key</returns>
        public static ECDsa GetEcdsaPrivateKey(StringReader reader, JwsAlgorithm alg)
        {
            var pemReader = new PemReader(reader);
            // The PEM must hold a key pair; a lone public key or any other object fails this cast
            // with InvalidCastException.
            var keyFile = (AsymmetricCipherKeyPair)pemReader.ReadObject();
            var priv = (ECPrivateKeyParameters)keyFile.Private;
            var pub = (ECPublicKeyParameters)keyFile.Public;
            
            var ecParams = new ECParameters
            {
                Curve = GetNamedCurve(alg),
                D = BigIntegers.AsUnsignedByteArray((pub.Q.XCoord.FieldSize + 7) / 8, priv.D),
                Q =
                {
                    X = pub.Q.XCoord.GetEncoded(),
                    Y = pub.Q.YCoord.GetEncoded()
                }
            };
            // Validate throws CryptographicException for inconsistent lengths or curve before any
            // key object is created.
            ecParams.Validate();
            return ECDsa.Create(ecParams);
        }

        /// <summary>
        ///  Get ECDsa public key
        /// </summary>
        /// <param name="reader">TextReader from key</param>
        /// <param name="alg">JwsAlgorithm to use (ES256, ES384 or ES512)</param>
        /// <returns>ECDsa key</returns>
        public static ECDsa GetEcdsaPublicKey(StringReader reader, JwsAlgorithm alg)
        {
            var pemReader = new PemReader(reader);
            // Here the PEM must contain only a public key, not a pair.
            var pub = (ECPublicKeyParameters)pemReader.ReadObject();

            var ecParams = new ECParameters
            {
                Curve = GetNamedCurve(alg),
                Q =
                {
                    X = pub.Q.XCoord.GetEncoded(),
                    Y = pub.Q.YCoord.GetEncoded()
                }
            };
            ecParams.Validate();
            return ECDsa.Create(ecParams);
        }
        private static ECCurve GetNamedCurve(JwsAlgorithm algorithm)
        {
            ECCurve curve;
            switch (algorithm)
            {
                case JwsAlgorithm.ES256:
                    curve = ECCurve.NamedCurves.nistP256;
                    break;
                case JwsAlgorithm.ES384:
                    curve = ECCurve.NamedCurves.nistP384;
                    break;
                // Only ES256 and ES384 map to curves; ES512 and every other value throw.
                case JwsAlgorithm.ES512:
                    throw new NotImplementedException("ES512 is not implemented yet.");
                default:
                    throw new NotSupportedException($"{algorithm} not supported for ECDsa.");
            }
            return curve;
        }
    }
}
