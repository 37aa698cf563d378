// Stand-in for the ComponentSpace SAML2 library: thrown when an XML or redirect-binding signature could not be checked or did not verify.
namespace ComponentSpace.SAML2.Exceptions
{
    using System;

    public class SAMLSignatureException : Exception
    {
        public SAMLSignatureException(string message) : base(message)
        {
        }

        public SAMLSignatureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
