using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;

using ModuleBase;

namespace SessionLogic
{
    /// <summary>
    /// This is the main entry of the Session object. This class provides methods to
    /// work with sessions: <br></br>
    ///  - add a session<br></br>
    ///  - delete a session<br></br>
    ///  - modify a session<br></br>
    ///  - get one particular session or all sessions<br></br>
    /// The <b>Get()</b> operations may be invoked in parallel while
    /// the <b>Modifying</b> operations are exclusively performed
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class Session
    {
        /// <summary>
        /// The HTTP 405 code, carried in the message and Data of exceptions for rejected adds.
        /// </summary>
        private const int METHOD_NOT_ALLOWED = (int) HttpStatusCode.MethodNotAllowed;

        /// <summary>
        /// For thread-safety. 
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// Holds all sessions for a particular registered user
        /// </summary>
        private readonly Dictionary<BaseUser, HashSet<SessionData>> _userToSessions = 
            new Dictionary<BaseUser, HashSet<SessionData>>();

        /// <summary>
        /// All sessions identified by SessionId
        /// </summary>
        private readonly Dictionary<string, SessionData> _sessionIdToSession = new Dictionary<string, SessionData>();

        /// <summary>
        /// Helper method: get with lock
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="readAction">called to produce return value of this method</param>
        private T Read<T>(Func<T> readAction)
        {
            // Several readers may hold this at once; writers wait until all of them leave.
            _lock.EnterReadLock();
            try
            {
                return readAction();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Helper method: get and modify with lock
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="readWriteAction">called to produce return value of this method</param>
        private T ReadWrite<T>(Func<T> readWriteAction)
        {
            // Exclusive: blocks all readers and other writers for the whole action, so both
            // dictionaries change together.
            _lock.EnterWriteLock();
            try
            {
                return readWriteAction();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Helper to simplify producing a <b>WebException</b>
        /// </summary>
        /// <param name="msg">the message to produce</param>
        /// <returns>the WebException associated with 'msg' and METHOD_NOT_ALLOWED</returns>
        private WebException MethodNotAllowed(string msg)
        {
            return WEStatus(msg, METHOD_NOT_ALLOWED);
        }

        /// <summary>
        /// Helper to create a <b>WebException</b> over an http stauscode
        /// </summary>
        /// <param name="msg">the originator message</param>
        /// <param name="statusCode">one of http status code</param>
        /// <returns></returns>
        private WebException WEStatus(string msg, int statusCode)
        {
            // The code goes both into the message text, for example "x (405)", and into
            // Data["StatusCode"] for callers that read it.
            return new WebException(msg + " (" + statusCode.ToString(CultureInfo.InvariantCulture) + ")")
            {
                Data = {["StatusCode"] = statusCode}
            };
        }

        /// <summary>
        /// Access all sessions id available in this session block
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetAllSessionIds()
        {
            // Copies the keys under the lock so the caller can enumerate after the lock is
            // released.
            return Read(() => _sessionIdToSession.Keys.ToArray());
        }

        /// <summary>
        /// This method tries to add attributes (after the checks) ans responds the result
        /// </summary>
        /// <param name="session">the sessions to be added</param>
        /// <returns>the newly added session or "null" if it's not possible to add: in case of
        /// exceptions, HTTP status code METHOD_NOT_ALLOWED is used</returns>
        public AddedSession PostSession(SessionData session)
        {
            if (session == null)
            {
                return null;
            }

            // The duplicate check and the two inserts must run under one write lock, or two posts
            // with the same id could both pass the check.
            return ReadWrite(() => 
            {
                string sessionId = session.SessionId;

                if (string.IsNullOrEmpty(sessionId))
                {
                    // A missing or empty id gets a fresh GUID; a whitespace-only id is kept and
                    // then rejected by the SessionData constructor.
                    sessionId = Guid.NewGuid().ToString();
                }
                else
                {
                    // Checking if sessionId has been received from client
                    SessionData alreadyExists;
                    if (_sessionIdToSession.TryGetValue(sessionId, out alreadyExists))
                    {
                        throw MethodNotAllowed("SessionId '" + sessionId + "' already exists!");
                    }
                }

                // Reported in the result as NewUser: true when this user had no session before the
                // add.
                bool isNewUser = (!_userToSessions.ContainsKey(session.BaseUser));
                if (isNewUser)
                {
                    _userToSessions.Add(session.BaseUser, new HashSet<SessionData>());
                }

                HashSet<SessionData> sessionSet = _userToSessions[session.BaseUser];
                // Stores a fresh object holding only user and id, so later changes to the caller's
                // instance do not alter the stored key.
                SessionData newSession = new SessionData(session.BaseUser, sessionId);
                sessionSet.Add(newSession);
                // Both maps must hold the same session: DeleteSessionNoLock relies on the user
                // entry existing for every id.
                _sessionIdToSession.Add(sessionId, newSession);
                return new AddedSession(newSession, isNewUser);
            });
        }

        /// <summary>
        /// Fetch one particular session
        /// </summary>
        /// <param name="sessionId">the session to fetch</param>
        /// <returns>the desired session or null</returns>
        public SessionData GetSession(string sessionId)
        {
            // Dictionary lookups throw on a null key, so null is mapped to an empty id that is
            // never stored.
            if (sessionId == null)
                sessionId = string.Empty;

            return Read(() =>
            {
                SessionData session;
                if (!_sessionIdToSession.TryGetValue(sessionId, out session))
                {
                    return null;
                }
                return session;
            });
        }

        /// <summary>
        /// Access all sessions
        /// </summary>
        /// <returns>all the sessions</returns>
        public SessionData[] GetSessions()
        {
            // Snapshot copy taken under the read lock.
            return Read(() => _sessionIdToSession.Values.ToArray());
        }

        /// <summary>
        /// Called internal to delete a session and fix the in-memory data structure
        /// when doing so
        /// </summary>
        /// <param name="sessionId">the session to be deleted</param>
        /// <returns>the outcome of the operation</returns>
        private DeletedSession DeleteSessionNoLock(string sessionId)
        {
            if (sessionId == null)
                sessionId = string.Empty;
            
            bool lastSession = false;
            SessionData sessionData;
            if (_sessionIdToSession.TryGetValue(sessionId, out sessionData))
            {
                _sessionIdToSession.Remove(sessionId);
                // Minimal user needed
                BaseUser user = new BaseUser(sessionData.UserDirectory, sessionData.UserId);
                HashSet<SessionData> userSessions = _userToSessions[user];
                userSessions.Remove(sessionData);
                // An empty set is removed so the next post for this user reports it as new again.
                if (userSessions.Count == 0)
                {
                    _userToSessions.Remove(user);
                    lastSession = true;
                }
                return new DeletedSession(sessionData, lastSession);
            }
            // Unknown id, or an empty one from a null input.
            return null;
        }

        /// <summary>
        /// Deletes a session
        /// </summary>
        /// <param name="sessionId">the session to delete</param>
        /// <returns>the status of the operation</returns>
        public DeletedSession DeleteSession(string sessionId)
        {
            if (sessionId == null)
                sessionId = string.Empty;

            return ReadWrite(() => DeleteSessionNoLock(sessionId));
        }

        /// <summary>
        /// Delete a registered user and all the users sessions
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public SessionData[] DeleteUser(BaseUser user)
        {
            if (user == null)
            {
                return null;
            }
            return ReadWrite(() =>
            {
                HashSet<SessionData> userSessions;
                if (_userToSessions.TryGetValue(user, out userSessions))
                {
                    // Copied first because each delete removes items from this set, and changing a
                    // HashSet during foreach throws.
                    SessionData[] sessions = userSessions.ToArray();
                    foreach (var session in sessions)
                    {
                        DeleteSessionNoLock(session.SessionId);
                    }
                    // Returns the removed sessions; null when the user had none.
                    return sessions;
                }
                return null;
            });
        }

        /// <summary>
        /// Delivers all the sessions for a user
        /// </summary>
        /// <param name="user">the user it is all about</param>
        /// <returns>empty array if none is present for this user</returns>
        public SessionData[] GetUser(BaseUser user)
        {
            if (user == null)
            {
                // Null user yields an empty array, unlike DeleteUser, which returns null.
                return new SessionData[0];
            }
            return Read(()=>
            _userToSessions.ContainsKey(user) ? _userToSessions[user].ToArray() : new SessionData[0]);
        }
    }
}
