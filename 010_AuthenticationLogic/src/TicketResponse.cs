/*
 * Describes the reply to a ticket request as a data contract. User fields are forwarded to a
 * wrapped BaseUser, and the ticket is checked as it is set. The target address is kept as a Uri
 * but exchanged as a string.
 */
using ModuleBase;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AuthenticationLogic
{
    [DataContract]
    public class TicketResponse
    {
        private string _ticket;

        public TicketResponse()
        {
            User = new BaseUser();
        }

        public TicketResponse(BaseUser user, string ticketId)
            : this(user, ticketId, null)
        {
        }

        public TicketResponse(BaseUser user, string ticketId, Uri targetUri)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            User = user;

            // Assigning through the property makes a null or empty ticket id throw
            // ArgumentException during construction.
            Ticket = ticketId;

            RawTargetUri = targetUri;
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

        [DataMember(Name = "Attributes", IsRequired = true)]
        public IEnumerable<SessionUserAttribute> Attributes
        {
            get { return User.Attributes; }
            set { User.Attributes = value; }
        }

        [DataMember(Name = "Ticket", IsRequired = true)]
        public string Ticket
        {
            get { return _ticket; }
            set
            {
                // An empty string is refused just like null.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Ticket may not be <null> or empty");
                }
                _ticket = value;
            }
        }

        [DataMember(Name = "TargetUri")]
        public string TargetUri
        {
            // A null RawTargetUri gives null instead of throwing.
            get { return RawTargetUri?.ToString(); }
            // new Uri(string) accepts only absolute addresses, so a relative string such as
            // "/tickets" throws UriFormatException. A null value clears the target.
            set { RawTargetUri = value == null ? null : new Uri(value); }
        }

        [IgnoreDataMember]
        public BaseUser User { get; }

        /// <summary>
        /// Setting this directly skips the string parsing done by TargetUri.
        /// </summary>
        [IgnoreDataMember]
        public Uri RawTargetUri { get; set; }
    }
}
