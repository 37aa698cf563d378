/*
 * Holds a SAML NameID and SessionIndex pair with settable properties, the same two values that the
 * logout redirect in ISamlAuthenticationHandler takes.
 */
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;

namespace Proxy.SessionEstablishment.Authentication.SAML
{
    public interface ISamlAuthenticationResponseData
    {
        NameID NameId { get; set; }
        SessionIndex SessionIndex { get; set; }
    }
}
