/*
 * Declares a serializable exception for the SAML authentication code. It holds only a message and
 * an optional inner exception, which it passes unchanged to the Exception base, and it adds no
 * state or behavior of its own.
 */
namespace Proxy.SessionEstablishment.Authentication.SAML
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class SamlMultipleAssertionException: Exception
    {
        public SamlMultipleAssertionException()
        {
        }

        public SamlMultipleAssertionException(string message) : base(message)
        {
        }

        public SamlMultipleAssertionException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
