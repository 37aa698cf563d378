/*
 * Holds the SAML NameID and SessionIndex taken from an authentication response; the constructor
 * sets both, and either can be replaced later.
 */
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;

namespace Proxy.SessionEstablishment.Authentication.SAML
{
    public class SamlAuthenticationResponseData : ISamlAuthenticationResponseData
    {
        public NameID NameId { get; set; }

        public SessionIndex SessionIndex { get; set; }

        public SamlAuthenticationResponseData(NameID nameId, SessionIndex sessionIndex)
        {
            NameId = nameId;
            SessionIndex = sessionIndex;
        }
    }
}
