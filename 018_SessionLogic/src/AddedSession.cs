/*
 * Pairs a session with a flag telling whether its user had no sessions before, as the data
 * contract returned when a session is added. Every data member except NewUser forwards into one
 * private SessionData, so the serialized shape is SessionData's plus the flag. Session.PostSession
 * builds it from the newly stored session and its user lookup, and equality covers both the
 * wrapped session and the flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ModuleBase;

namespace SessionLogic
{
    /// <summary>
    /// This class is used when a client's sessions has been added
    /// to server. This connect together the newly added session with
    /// flag telling if the user of the server is new (never earlier been
    /// added to any session)
    /// </summary>
    [DataContract]
    public class AddedSession
    {
        private SessionData _sessionData = new SessionData();

        /// <summary>
        /// The data contract serializer creates instances without running constructors or field
        /// initializers, so the wrapped SessionData must be created here before any forwarding
        /// setter runs.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            _sessionData = new SessionData();
        }

        [DataMember(Name = "UserDirectory", IsRequired = true)]
        public string UserDirectory
        {
            get { return _sessionData.UserDirectory; }
            set { _sessionData.UserDirectory = value; }
        }

        [DataMember(Name = "UserId", IsRequired = true)]
        public string UserId
        {
            get { return _sessionData.UserId; }
            set { _sessionData.UserId = value; }
        }

        [DataMember(Name = "Attributes")]
        public IEnumerable<SessionUserAttribute> Attributes
        {
            get { return _sessionData.Attributes; }
            set { _sessionData.Attributes = value; }
        }
        
        /// <summary>
        /// Getter for the session id
        /// </summary>
        [DataMember(Name = "SessionId", IsRequired = true)]
        public string SessionId
        {
            get { return _sessionData.SessionId; }
            set { _sessionData.SessionId = value; }
        }

        /// <summary>
        /// Not required, and no constructor runs during deserialization, so a payload without it
        /// yields false rather than the parameterless constructor's true.
        /// </summary>
        [DataMember(Name = "NewUser")] 
        public bool NewUser { get; set; }

        public bool IsValid
        {
            get { return _sessionData.IsValid; }
        }

        /// <summary>
        /// Returns the session data
        /// </summary>
        public SessionData Session
        {
            get { return _sessionData; }
        }

        public AddedSession()
        {
            NewUser = true;
        }

        /// <summary>
        /// Copies the values through the forwarding setters into this object's own SessionData,
        /// whose SessionId setter throws ArgumentException for a null, empty or whitespace id.
        /// </summary>
        public AddedSession(SessionData session, bool newUser = true)
        {
            UserDirectory = session.UserDirectory;
            UserId = session.UserId;
            Attributes = session.Attributes;
            SessionId = session.SessionId;
            NewUser = newUser;
        }

        protected bool Equals(AddedSession other)
        {
            return NewUser.Equals(other.NewUser) && _sessionData.Equals(other._sessionData);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((AddedSession) obj);
        }

        public override int GetHashCode()
        {
            // true hashes to 1, so the result is 397 XOR the session's hash; for false it is just
            // the session's hash.
            return NewUser.GetHashCode()*397 ^ _sessionData.GetHashCode();
        }
    }
}
