using System.Runtime.Serialization;

namespace SessionLogic
{
    /// <summary>
    /// This class is used when a client's sessions has been deleted
    /// on the server. This connect together the deleted session with
    /// flag telling if the sessions has been the last sessions of this user
    /// </summary>
    [DataContract]
    public class DeletedSession
    {
        /// <summary>
        /// Getter for the session
        /// </summary>
        [DataMember(Name = "Session", IsRequired = true)]
        public SessionData Session { get; set; }

        /// <summary>
        /// True when deleting this session left the user with no sessions.
        /// </summary>
        [DataMember(Name = "LastSessionForUser")] 
        public bool LastSessionForUser { get; set; }

        /// <summary>
        /// default c'tor
        /// </summary>
        public DeletedSession()
        {
        }

        /// <summary>
        /// Defaults to not being the last session, so callers must pass true to report it.
        /// </summary>
        public DeletedSession(SessionData session, bool lastSession = false)
        {
            Session = session;
            LastSessionForUser = lastSession;
        }
    }
}
