/*
 * A BaseUser for SAML sessions that also stores a NameID and a SessionIndex, set through the
 * constructor or the properties. Both are null when the parameterless constructor is used or when
 * they are omitted.
 */
namespace Proxy.SessionEstablishment.Authentication.SAML
{
    using System.Collections.Generic;
    using ComponentSpace.SAML2.Assertions;
    using ComponentSpace.SAML2.Protocols;
    using ModuleBase;

    public class SamlUser : BaseUser
    {
        public SamlUser(string userDirectory, string userId, IEnumerable<SessionUserAttribute> userAttributes = null, NameID nameId = null, SessionIndex sessionIndex = null):base(userDirectory, userId, userAttributes)
        {
            NameId = nameId;
            SessionIndex = sessionIndex;
        }

        public SamlUser()
        {

        }

        public NameID NameId { get; set; }
        public SessionIndex SessionIndex { get; set; }
    }
}
