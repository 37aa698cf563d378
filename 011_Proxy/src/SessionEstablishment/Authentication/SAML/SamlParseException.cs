/*
 * Declares the exception that SamlSupport throws when a POSTed SAML or logout response, or a
 * redirect logout response, cannot be decoded or parsed. The original failure is kept as the inner
 * exception.
 */
namespace Proxy.SessionEstablishment.Authentication.SAML
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class SamlParseException : Exception
    {
        public SamlParseException()
        {
        }

        public SamlParseException(string message) : base(message)
        {
        }

        public SamlParseException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
