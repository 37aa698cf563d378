/*
 * Holds a login session: a user plus a session id. UserDirectory, UserId and Attributes forward
 * into a lazily created BaseUser, so the data contract serializes them flat beside the id. The
 * SessionId setter rejects blank ids, and equality and hashing use the user and the id, which lets
 * Session key its hash sets on instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using ModuleBase;

namespace SessionLogic
{
    /// <summary>
    /// This class is used transferring all the data needed for handling a login session
    /// The SessionId is a key to identify the session
    /// </summary>
    [DataContract]
    public class SessionData
    {
        /// <summary>
        /// Null until the BaseUser getter first runs, because deserialization skips constructors
        /// and a constructor may be given a null user.
        /// </summary>
        private BaseUser _baseUser;

        private string _sessionId;

        [DataMember(Name = "UserDirectory", IsRequired = true)]
        public string UserDirectory
        {
            get { return BaseUser.UserDirectory; }
            set { BaseUser.UserDirectory = value; }
        }

        [DataMember(Name = "UserId", IsRequired = true)]
        public string UserId
        {
            get { return BaseUser.UserId; }
            set { BaseUser.UserId = value; }
        }

        [DataMember(Name = "Attributes")] 
        public IEnumerable<SessionUserAttribute> Attributes
        {
            get { return BaseUser.Attributes; }
            set { BaseUser.Attributes = value; }
        }

        [DataMember(Name = "SessionId", IsRequired = true)]
        public string SessionId
        {
            get { return _sessionId; }
            // Any value failing IsValidSessionId throws, so both a deserialized payload and
            // SessionData(user, null) fail on a blank id; Session.PostSession generates a Guid
            // before constructing.
            set
            {   // It is ok to have a null user in this class
                // because a valid sessionId is set by server if null
                // at construction
                if (!IsValidSessionId(value))
                {
                    throw new ArgumentException(
                        "<sessionId> may not be <null>, empty or be a string of whitespaces");
                }
                _sessionId = value;
            }
        }

        public BaseUser BaseUser
        {
            // Creates an empty BaseUser on first access and keeps it, so the forwarding setters
            // never see null.
            get { return _baseUser ?? (_baseUser = new BaseUser()); }
        }

        public bool IsValid
        {
            get { return BaseUser.IsValid && IsValidSessionId(_sessionId); }
        }

        public static bool IsValidSession(SessionData session)
        {
            // A null session is invalid; otherwise only the id is checked, not the user.
            return session != null && IsValidSessionId(session.SessionId);
        }

        public static bool IsValidSessionId(string sessionId)
        {
            return !string.IsNullOrWhiteSpace(sessionId);
        }

        /// <summary>
        /// The default c'tor is for serializing
        /// </summary>
        public SessionData()
        {
        }

        public SessionData(string userDirectory, string userId, string sessionId,  IEnumerable<SessionUserAttribute> userAttributes = null)
            : this(new BaseUser(userDirectory, userId, userAttributes), sessionId)
        {
        }

        public SessionData(BaseUser user, string sessionId)
        {
            _baseUser = user;
            SessionId = sessionId;
        }

        public bool Equals(SessionData other)
        {
            if ((object)other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // The static object.Equals treats two null ids as equal instead of throwing.
            return BaseUser.Equals(other.BaseUser) && Equals(other.SessionId, SessionId);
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
            return Equals(obj as SessionData);
        }

        /// <summary>
        /// The casts to object keep these null checks from calling this operator again.
        /// </summary>
        public static bool operator ==(SessionData a, SessionData b)
        {
            if ((object)a != null)
            {
                return a.Equals(b);
            }
            return (object)b == null;
        }

        public static bool operator !=(SessionData a, SessionData b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            // Instances sit in Session's hash sets, so changing the user or the id after insertion
            // makes them unfindable there.
            return BaseUser.GetHashCode() * 397 ^ (SessionId != null ? SessionId.GetHashCode() : 0);
        }

        public override string ToString()
        {
            // base.ToString() is object's, giving the type name: id "abc" yields "<Session Id:abc,
            // Usr:SessionLogic.SessionData>".
            return string.Format(CultureInfo.CurrentCulture, "<Session {0}Usr:{1}>",
                                 SessionId == null ? string.Empty : "Id:" + SessionId + ", ",
                                 base.ToString());
        }
    }
}
