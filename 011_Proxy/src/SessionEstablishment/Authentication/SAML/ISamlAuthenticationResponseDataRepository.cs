/*
 * Declares storage of NameID and SessionIndex pairs under a session id string, with add, get and
 * delete calls and a separate pending-clean call.
 */
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;

namespace Proxy.SessionEstablishment.Authentication.SAML
{
    public interface ISamlAuthenticationResponseDataRepository
    {
        ISamlAuthenticationResponseData Get(string sessionId);
        void Add(string garvovexSessionId, NameID nameId, SessionIndex sessionIndex);
        void PendingCleanSamlAdditionalProperties(string garvovexSessionId);
        void Delete(string garvovexSessionId); 
    }
}
