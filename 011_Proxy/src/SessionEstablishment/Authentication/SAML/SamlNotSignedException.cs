/*
 * An exception thrown when a SAML assertion or response lacks a required signature, or when no
 * signing certificate from the IdP metadata verifies it.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Proxy.SessionEstablishment.Authentication.SAML
{
    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class SamlNotSignedException : Exception
    {
        public SamlNotSignedException()
        {
        }

        public SamlNotSignedException(string message)
            : base(message)
        {
        }

        public SamlNotSignedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
