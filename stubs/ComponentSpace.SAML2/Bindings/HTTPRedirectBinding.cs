// Stand-in for the ComponentSpace SAML2 library: the HTTP-Redirect binding (SAML bindings 3.4): a message is DEFLATE
// compressed, base64 and URL encoded into the SAMLRequest or SAMLResponse query parameter, with RelayState, and signed
// over "SAMLxxx=...&RelayState=...&SigAlg=..." with RSA-SHA256 or RSA-SHA1 in the SigAlg and Signature parameters.
namespace ComponentSpace.SAML2.Bindings
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;
    using ComponentSpace.SAML2.Exceptions;

    public static class HTTPRedirectBinding
    {
        private const string SAMLRequestParameter = "SAMLRequest";
        private const string SAMLResponseParameter = "SAMLResponse";
        private const string RelayStateParameter = "RelayState";
        private const string SigAlgParameter = "SigAlg";
        private const string SignatureParameter = "Signature";
        private const string RsaSha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        private const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// The URL that carries the request to the identity provider. With a signing key the query is signed with
        /// the given algorithm URI, or RSA-SHA256 when it is null; without one it is not signed.
        /// </summary>
        public static string CreateRequestRedirectURL(string url, XmlElement requestElement, string relayState,
            AsymmetricAlgorithm signingKey, string signatureAlgorithm)
        {
            if (url == null)
            {
                throw new ArgumentNullException(nameof(url));
            }

            if (requestElement == null)
            {
                throw new ArgumentNullException(nameof(requestElement));
            }

            var query = new StringBuilder();
            query.Append(SAMLRequestParameter).Append('=')
                .Append(Uri.EscapeDataString(Convert.ToBase64String(Deflate(requestElement.OuterXml))));
            if (!string.IsNullOrEmpty(relayState))
            {
                query.Append('&').Append(RelayStateParameter).Append('=').Append(Uri.EscapeDataString(relayState));
            }

            if (signingKey != null)
            {
                var algorithm = signatureAlgorithm ?? RsaSha256;
                var hashAlgorithm = GetHashAlgorithm(algorithm);
                var rsa = signingKey as RSA;
                if (rsa == null)
                {
                    throw new SAMLSignatureException("The redirect binding is signed with an RSA key only");
                }

                query.Append('&').Append(SigAlgParameter).Append('=').Append(Uri.EscapeDataString(algorithm));
                byte[] signature;
                try
                {
                    signature = rsa.SignData(Utf8.GetBytes(query.ToString()), hashAlgorithm, RSASignaturePadding.Pkcs1);
                }
                catch (CryptographicException ex)
                {
                    throw new SAMLSignatureException("The redirect binding query could not be signed: " + ex.Message, ex);
                }

                query.Append('&').Append(SignatureParameter).Append('=').Append(Uri.EscapeDataString(Convert.ToBase64String(signature)));
            }

            return url + (url.IndexOf('?') >= 0 ? "&" : "?") + query;
        }

        /// <summary>
        /// Reads the SAMLResponse and RelayState of a redirect URL. With a public key, a signed query is verified:
        /// signed is true when it verifies, and a signature that does not verify throws
        /// <see cref="SAMLSignatureException"/>; an unsigned query, or no key, leaves signed false.
        /// </summary>
        public static void GetResponseFromRedirectURL(string url, out XmlElement responseElement, out string relayState,
            out bool signed, AsymmetricAlgorithm publicKey)
        {
            if (url == null)
            {
                throw new ArgumentNullException(nameof(url));
            }

            var parameters = ParseQuery(url);
            if (!parameters.TryGetValue(SAMLResponseParameter, out var rawMessage))
            {
                throw new ArgumentException("The URL has no " + SAMLResponseParameter + " parameter");
            }

            parameters.TryGetValue(RelayStateParameter, out var rawRelayState);
            relayState = rawRelayState == null ? null : DecodeText(rawRelayState);
            responseElement = LoadXml(Inflate(Convert.FromBase64String(DecodeBase64(rawMessage))));

            signed = false;
            if (publicKey == null || !parameters.TryGetValue(SignatureParameter, out var rawSignature))
            {
                return;
            }

            if (!parameters.TryGetValue(SigAlgParameter, out var rawSigAlg))
            {
                throw new SAMLSignatureException("The redirect binding signature has no " + SigAlgParameter);
            }

            var hashAlgorithm = GetHashAlgorithm(DecodeText(rawSigAlg));
            var rsa = publicKey as RSA;
            if (rsa == null)
            {
                throw new SAMLSignatureException("The redirect binding signature is checked with an RSA key only");
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(DecodeBase64(rawSignature));
            }
            catch (FormatException ex)
            {
                throw new SAMLSignatureException("The redirect binding signature is not base64", ex);
            }

            // The signature is over the parameters as they were sent; a URL that went through an unescaping
            // Uri.ToString() is also tried with its values encoded again.
            var sent = SignedOctets(SAMLResponseParameter, rawMessage, rawRelayState, rawSigAlg);
            var reencoded = SignedOctets(SAMLResponseParameter, Uri.EscapeDataString(DecodeBase64(rawMessage)),
                relayState == null ? null : Uri.EscapeDataString(relayState), Uri.EscapeDataString(DecodeText(rawSigAlg)));
            try
            {
                signed = rsa.VerifyData(Utf8.GetBytes(sent), signature, hashAlgorithm, RSASignaturePadding.Pkcs1) ||
                         (reencoded != sent && rsa.VerifyData(Utf8.GetBytes(reencoded), signature, hashAlgorithm, RSASignaturePadding.Pkcs1));
            }
            catch (CryptographicException ex)
            {
                throw new SAMLSignatureException("The redirect binding signature could not be verified: " + ex.Message, ex);
            }

            if (!signed)
            {
                throw new SAMLSignatureException("The redirect binding signature is not valid");
            }
        }

        private static string SignedOctets(string messageParameter, string message, string relayState, string sigAlg)
        {
            var octets = messageParameter + "=" + message;
            if (relayState != null)
            {
                octets += "&" + RelayStateParameter + "=" + relayState;
            }

            return octets + "&" + SigAlgParameter + "=" + sigAlg;
        }

        private static HashAlgorithmName GetHashAlgorithm(string signatureAlgorithm)
        {
            switch (signatureAlgorithm)
            {
                case RsaSha256:
                    return HashAlgorithmName.SHA256;
                case RsaSha1:
                    return HashAlgorithmName.SHA1;
                default:
                    throw new SAMLSignatureException("Unsupported redirect binding signature algorithm " + signatureAlgorithm);
            }
        }

        /// <summary>The query parameters of the URL, still URL encoded; the first of a repeated name counts.</summary>
        private static Dictionary<string, string> ParseQuery(string url)
        {
            var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            var start = url.IndexOf('?');
            if (start < 0)
            {
                return parameters;
            }

            var end = url.IndexOf('#', start);
            var query = end < 0 ? url.Substring(start + 1) : url.Substring(start + 1, end - start - 1);
            foreach (var pair in query.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }

                var equals = pair.IndexOf('=');
                var name = DecodeText(equals < 0 ? pair : pair.Substring(0, equals));
                var value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
                if (!parameters.ContainsKey(name))
                {
                    parameters.Add(name, value);
                }
            }

            return parameters;
        }

        /// <summary>A form-encoded text value: '+' is a space.</summary>
        private static string DecodeText(string raw)
        {
            return Uri.UnescapeDataString(raw.Replace('+', ' '));
        }

        /// <summary>A base64 value: a '+' left unencoded by the sender is base64, as base64 has no spaces.</summary>
        private static string DecodeBase64(string raw)
        {
            return Uri.UnescapeDataString(raw);
        }

        private static byte[] Deflate(string xml)
        {
            var bytes = Utf8.GetBytes(xml);
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                {
                    deflate.Write(bytes, 0, bytes.Length);
                }

                return output.ToArray();
            }
        }

        private static string Inflate(byte[] compressed)
        {
            using (var inflate = new DeflateStream(new MemoryStream(compressed), CompressionMode.Decompress))
            using (var reader = new StreamReader(inflate, Utf8))
            {
                return reader.ReadToEnd();
            }
        }

        private static XmlElement LoadXml(string xml)
        {
            var document = SAMLXml.NewDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }
    }
}
