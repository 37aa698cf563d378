// Stand-in for the ComponentSpace SAML2 library: a <saml:EncryptedAssertion> (SAML core 6.2), decrypted with the
// service provider's RSA private key: the AES or Triple DES key is wrapped with RSA-OAEP or RSA-1_5 in an
// <xenc:EncryptedKey>, inside the EncryptedData's KeyInfo or beside it.
namespace ComponentSpace.SAML2.Assertions
{
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Xml;
    using ComponentSpace.SAML2.Exceptions;

    public class EncryptedAssertion
    {
        private readonly XmlElement _element;

        internal EncryptedAssertion(XmlElement element)
        {
            SAMLXml.Expect(element, SAMLXml.AssertionNamespace, "EncryptedAssertion");
            _element = element;
        }

        /// <summary>The decrypted <saml:Assertion> element; any failure throws <see cref="SAMLEncryptionException"/>.</summary>
        public XmlElement DecryptToXml(AsymmetricAlgorithm privateKey)
        {
            var rsa = privateKey as RSA;
            if (rsa == null)
            {
                throw new SAMLEncryptionException("An RSA private key is required to decrypt the assertion");
            }

            try
            {
                // Decrypted in a copy of the element, so the plain text is read with the namespaces in scope there.
                var copy = SAMLXml.Detach(_element);
                var encryptedDataElement = SAMLXml.FirstChild(copy, SAMLXml.XencNamespace, "EncryptedData");
                if (encryptedDataElement == null)
                {
                    throw new SAMLEncryptionException("The encrypted assertion has no EncryptedData");
                }

                var encryptedData = new EncryptedData();
                encryptedData.LoadXml(encryptedDataElement);

                var encryptedKey = FindEncryptedKey(encryptedData, copy);
                var keyAlgorithm = encryptedKey.EncryptionMethod?.KeyAlgorithm;
                bool useOaep;
                if (keyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl)
                {
                    useOaep = true;
                }
                else if (keyAlgorithm == EncryptedXml.XmlEncRSA15Url)
                {
                    useOaep = false;
                }
                else
                {
                    throw new SAMLEncryptionException("Unsupported key transport algorithm " + keyAlgorithm);
                }

                var key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, rsa, useOaep);
                using (var algorithm = CreateDataAlgorithm(encryptedData.EncryptionMethod?.KeyAlgorithm))
                {
                    algorithm.Key = key;
                    var encryptedXml = new EncryptedXml(copy.OwnerDocument);
                    var plainText = encryptedXml.DecryptData(encryptedData, algorithm);
                    encryptedXml.ReplaceData(encryptedDataElement, plainText);
                }

                var assertion = SAMLXml.FirstChild(copy, SAMLXml.AssertionNamespace, "Assertion");
                if (assertion == null)
                {
                    throw new SAMLEncryptionException("The decrypted data is not a SAML assertion");
                }

                return assertion;
            }
            catch (SAMLEncryptionException)
            {
                throw;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is XmlException || ex is ArgumentException || ex is FormatException)
            {
                throw new SAMLEncryptionException("The assertion could not be decrypted: " + ex.Message, ex);
            }
        }

        private static EncryptedKey FindEncryptedKey(EncryptedData encryptedData, XmlElement encryptedAssertion)
        {
            if (encryptedData.KeyInfo != null)
            {
                foreach (var clause in encryptedData.KeyInfo)
                {
                    if (clause is KeyInfoEncryptedKey keyClause && keyClause.EncryptedKey != null)
                    {
                        return keyClause.EncryptedKey;
                    }
                }
            }

            var keyElement = SAMLXml.FirstChild(encryptedAssertion, SAMLXml.XencNamespace, "EncryptedKey");
            if (keyElement == null)
            {
                throw new SAMLEncryptionException("The encrypted assertion has no EncryptedKey");
            }

            var encryptedKey = new EncryptedKey();
            encryptedKey.LoadXml(keyElement);
            return encryptedKey;
        }

        private static SymmetricAlgorithm CreateDataAlgorithm(string algorithmUri)
        {
            SymmetricAlgorithm algorithm;
            switch (algorithmUri)
            {
                case EncryptedXml.XmlEncAES128Url:
                case EncryptedXml.XmlEncAES192Url:
                case EncryptedXml.XmlEncAES256Url:
                    algorithm = Aes.Create();
                    break;
                case EncryptedXml.XmlEncTripleDESUrl:
                    algorithm = TripleDES.Create();
                    break;
                default:
                    throw new SAMLEncryptionException("Unsupported data encryption algorithm " + algorithmUri);
            }

            algorithm.Mode = CipherMode.CBC;
            return algorithm;
        }
    }
}
