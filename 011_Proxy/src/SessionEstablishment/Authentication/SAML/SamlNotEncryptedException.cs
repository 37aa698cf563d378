/*
 * Declares a serializable exception for the SAML authentication code. Its three constructors
 * forward an optional message and inner exception straight to the Exception base, and it adds no
 * state or behavior of its own.
 */
namespace Proxy.SessionEstablishment.Authentication.SAML
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class SamlNotEncryptedException : Exception
    {
        public SamlNotEncryptedException()
        {
        }

        public SamlNotEncryptedException(string message) : base(message)
        {
        }

        public SamlNotEncryptedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
