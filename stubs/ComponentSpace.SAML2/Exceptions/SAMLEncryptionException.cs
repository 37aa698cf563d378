// Stand-in for the ComponentSpace SAML2 library: thrown when an encrypted assertion could not be decrypted.
namespace ComponentSpace.SAML2.Exceptions
{
    using System;

    public class SAMLEncryptionException : Exception
    {
        public SAMLEncryptionException(string message) : base(message)
        {
        }

        public SAMLEncryptionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
