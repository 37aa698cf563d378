/*
 * Describes a ticket request as a data contract whose user directory, user id and attributes are
 * forwarded to a wrapped BaseUser instead of being held by the request, while TargetId is its own
 * value. The forwarding properties and TargetId are data members; User itself is not.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ModuleBase;

namespace AuthenticationLogic
{
    [DataContract]
    public class TicketRequest
    {
        public TicketRequest()
        {
            User = new BaseUser();
        }

        /// <summary>
        /// Same as the two-argument form with a null target id.
        /// </summary>
        public TicketRequest(BaseUser user)
            : this(user, null)
        {
        }

        public TicketRequest(BaseUser user, string targetId)
        {
            // Every forwarding property reads through User, so a null user is rejected here rather
            // than failing on first property access.
            if (user == null)
                throw new ArgumentNullException("user");

            User = user;
            TargetId = targetId;
        }

        [DataMember(Name = "UserDirectory", IsRequired = true)]
        public string UserDirectory
        {
            get { return User.UserDirectory; }
            set { User.UserDirectory = value; }
        }

        [DataMember(Name = "UserId", IsRequired = true)]
        public string UserId
        {
            get { return User.UserId; }
            set { User.UserId = value; }
        }

        [DataMember(Name = "Attributes")]
        public IEnumerable<SessionUserAttribute> Attributes
        {
            get { return User.Attributes; }
            set { User.Attributes = value; }
        }

        [DataMember(Name = "TargetId")]
        public string TargetId { get; set; }

        [IgnoreDataMember]
        public BaseUser User { get; }
    }
}
