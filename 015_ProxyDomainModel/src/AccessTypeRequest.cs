using Garvovex.Sense.ExtendedFramework;
using System;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Access type request.
    /// </summary>
    [DataContract]
    public class AccessTypeRequest
    {
        /// <summary>
        /// Session id for the user requesting an application access type.
        /// </summary>
        [DataMember(Name = "sessionID", IsRequired = true)]
        public string SessionID { get; set; }

        /// <summary>
        /// Hostname in the user request.
        /// </summary>
        [DataMember(Name = "hostname", IsRequired = true)]
        public string Hostname { get; set; }

        /// <summary>
        /// AccessContext in the user request.
        /// </summary>
        [DataMember(Name = "accessContext", IsRequired = true)]
        public AccessContextEnum AccessContext { get; set; }

        /// <summary>
        /// Access type request for appID.
        /// </summary>
        [DataMember(Name = "appID", IsRequired = true)]
        public Guid AppID { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AccessTypeRequest()
        {
            // Defaults keep both strings non-null when the serializer does not supply them, so
            // readers can compare or print them without a null check. AccessContext starts at its
            // Default member. AppID is left as the empty Guid.
            SessionID = "";
            Hostname = "";
            AccessContext = AccessContextEnum.Default;
        }
    }
}
