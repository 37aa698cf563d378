/*
 * Talks to an external session service over REST and keeps a local SessionLogic.Session cache of
 * the sessions it has posted or fetched. Lookups try the cache first. On a miss, a per-id
 * ManualResetEventSlim lets one request fetch from the service, while concurrent requests for the
 * same id wait up to ten seconds and then recheck the cache. Fetched sessions are cached and
 * passed to the virtual proxy's session client through NotifyOfPostSession. Deletes call the
 * service and then drop the matching cache entries; Dispose issues a delete for every cached
 * session id.
 */
using System;
using System.Net;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using ModuleBase;
using Proxy.Communication.Rest;
using SessionLogic;
using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.Logging;
using Proxy.Util;
using Proxy.Core;
using Proxy.Settings;

namespace Proxy.DefaultModules.Session
{
    public sealed class SessionRestClient : ProxyRestClient, ISessionRestClient
    {
        private readonly Proxy.Settings.IVirtualProxy _virtualProxy;
        private readonly SessionLogic.Session _sessionCache;
        private readonly DisposeLock _disposeLock;

        /// <summary>
        /// Longest time a waiting request blocks before rechecking the cache; if the session is
        /// still missing, the waiter then fetches it itself.
        /// </summary>
        private readonly TimeSpan _maxWaitForConcurrentGetSession = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Created by the constructor; each instance keeps its own dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, ManualResetEventSlim> _sessionsBeingEstablished;

        public SessionRestClient(IBaseRESTClientFactory restClientFactory, IQSLogManager logManager,
            Proxy.Settings.IVirtualProxy virtualProxy, Uri serviceUri) : base(restClientFactory, logManager, serviceUri)
        {
            _virtualProxy = virtualProxy ?? throw new ArgumentNullException(nameof(virtualProxy));
            _sessionCache = new SessionLogic.Session();
            _disposeLock = new DisposeLock();
            _sessionsBeingEstablished = new ConcurrentDictionary<string, ManualResetEventSlim>();
        }
        public void Dispose()
        {
            if (_disposeLock.Disposed)
            {
                return;
            }

            // The ids are copied into a new list, so the loop does not enumerate the cache while
            // the deletes change it.
            foreach (var sessionId in new List<string>(_sessionCache.GetAllSessionIds()))
            {
                DeleteSession(sessionId, new AsyncHandler<DeletedSession>( _ => { }, ex => _systemLog.WarnFormat("Error during dispose of sessionId {0} in session rest client handler for uri {1}: {2}", sessionId, _serviceUri, ex.Message)));
            }

            // Taking the same lock that add and remove use keeps the set of events stable while
            // they are disposed.
            lock (_sessionsBeingEstablished)
            {
                foreach (var resetEvent in _sessionsBeingEstablished.Values)
                {
                    resetEvent.Dispose();
                }
            }
        }

        public void PostSession(SessionData sessionData, AsyncHandler<AddedSession> handler)
        {
            // The session returned by the service is also written to the local cache, so later
            // GetSession calls can answer without a request.
            CallAsync(handler, "session", RESTMethod.Post, sessionData, result => _sessionCache.PostSession(result.Session));
        }

        public void GetSession(string sessionId, AsyncHandler<SessionData> handler)
        {
            var session = _sessionCache.GetSession(sessionId);
            if (session != null)
            {
                _auditLog.DebugFormat(new QpsLogData(handler.ConnectionData), "Found session in cache for user: {0}, valid: {1}, session id: {2}", BaseUser.ToString(session.UserDirectory, session.UserId),
                    session.IsValid, session.SessionId);
                handler.OnComplete(session);
                return;
            }

            // Returns true only when it completed the handler from the cache after waiting; false
            // means this caller must fetch from the service.
            if (HandleConcurrentGetSession(sessionId, handler))
            {
                return;
            }

            GetSessionFromModule(sessionId, handler);
        }

        private bool HandleConcurrentGetSession(string sessionId, AsyncHandler<SessionData> handler)
        {
            ManualResetEventSlim newSessionResetEvent;
            var sessionAdded = AddNewSessionBeingEstablished(sessionId, out newSessionResetEvent);
            // Suppose requests A and then B arrive for "s1". A creates the event, gets
            // sessionAdded true and fetches. B finds A's event and waits until A calls
            // RemoveNewSessionBeingEstablished or ten seconds pass.
            if (sessionAdded == false)
            {
                // another request is getting the session right now; wait for maximum x seconds for the session to be established
                try
                {
                    // Wait throws ObjectDisposedException if the event was disposed in the
                    // meantime; the catch lets the request go on to the cache check.
                    newSessionResetEvent.Wait(_maxWaitForConcurrentGetSession);
                }
                catch { }
                var session = _sessionCache.GetSession(sessionId);
                // If the session is still missing, for example after a timeout or a 404 on the
                // other request, this caller returns false and fetches the session itself.
                if (session != null)
                {
                    _auditLog.DebugFormat(new QpsLogData(handler.ConnectionData), "Found session in cache (after wait for concurrent requests) for user: {0}, valid: {1}, session id: {2}", BaseUser.ToString(session.UserDirectory, session.UserId),
                        session.IsValid, session.SessionId);
                    handler.OnComplete(session);
                    return true;
                }
            }

            return false;
        }

        private bool AddNewSessionBeingEstablished(string sessionId, out ManualResetEventSlim resetEvent)
        {
            var sessionAdded = false;

            lock (_sessionsBeingEstablished)
            {
                // The flag is set inside the factory under the lock, so only the call that
                // actually created the event reports sessionAdded. The lock also keeps this step
                // separate from removal.
                resetEvent = _sessionsBeingEstablished.GetOrAdd(sessionId, resEvt =>
                {
                    sessionAdded = true;
                    return new ManualResetEventSlim();
                });
            }

            return sessionAdded;
        }

        private void RemoveNewSessionBeingEstablished(string sessionId)
        {
            lock (_sessionsBeingEstablished)
            {
                ManualResetEventSlim resetEvent;
                if (_sessionsBeingEstablished.TryRemove(sessionId, out resetEvent))
                {
                    // Set releases every current waiter before Dispose; a waiter that reaches Wait
                    // after disposal ends up in HandleConcurrentGetSession's catch.
                    resetEvent.Set();
                    resetEvent.Dispose();
                }
            }
        }

        private void GetSessionFromModule(string sessionId, AsyncHandler<SessionData> handler)
        {
            // A protocol error with HTTP 404 completes the caller with null; any other failure
            // goes to OnError. Both paths first release the waiters for this id.
            AsyncHandler<SessionData> getSessionHandler = new AsyncHandler<SessionData>(handler.OnComplete, ex =>
            {
                var webException = ex as WebException;
                if (webException != null && webException.Status == WebExceptionStatus.ProtocolError)
                {
                    var httpWebResponse = webException.Response as HttpWebResponse;
                    if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        RemoveNewSessionBeingEstablished(sessionId);
                        handler.OnComplete(null);
                        return;
                    }
                }
                RemoveNewSessionBeingEstablished(sessionId);
                handler.OnError(ex);
            });

            _systemLog.InfoFormat(new QpsLogData(handler.ConnectionData), "Session: {0} not found in cache, calling external session module", sessionId);
            CallAsync(getSessionHandler, "session/" + sessionId, RESTMethod.Get, null, result =>
            {
                // A null body releases the waiters and yields null, so they recheck the cache,
                // find nothing and fetch for themselves.
                if (result == null)
                {
                    _auditLog.DebugFormat(new QpsLogData(handler.ConnectionData), "Failed to fetch session information from external session module, removing incoming session id: {0}", sessionId);
                    RemoveNewSessionBeingEstablished(sessionId);
                    return null;
                }

                var addedSession = _sessionCache.PostSession(result);
                _auditLog.DebugFormat(new QpsLogData(handler.ConnectionData), "Cached session for user: {0}, valid: {1}, session id:{2}", BaseUser.ToString(addedSession.UserDirectory, addedSession.UserId),
                    addedSession.IsValid, addedSession.SessionId);
                // Lets the virtual proxy's session client register a fetched session the same way
                // it does after a local post.
                _virtualProxy.SessionClient.NotifyOfPostSession(addedSession, handler.ConnectionData);
                // Waiters are released only after the session is in the cache, so their recheck
                // finds it.
                RemoveNewSessionBeingEstablished(sessionId);
                return addedSession.Session;
            });
        }

        public void GetSessions(AsyncHandler<SessionData[]> handler)
        {
            CallAsync(handler, "session", RESTMethod.Get, null, sessions => sessions);
        }

        public void DeleteSession(string sessionId, AsyncHandler<DeletedSession> handler)
        {
            CallAsync(handler, "session/" + sessionId, RESTMethod.Delete, null, _ => _sessionCache.DeleteSession(sessionId));
        }

        public void DeleteUser(BaseUser user, AsyncHandler<SessionData[]> handler)
        {
            // The service path joins the user's directory and id, e.g. "user/DIR/u1" for directory
            // DIR and id u1; the user's cache entries are dropped in the result lambda.
            CallAsync(handler, "user/" + user.UserDirectory + "/" + user.UserId, RESTMethod.Delete, null, _ => _sessionCache.DeleteUser(user));
        }

        public void GetUser(BaseUser user, AsyncHandler<SessionData[]> handler)
        {
            CallAsync(handler, "user/" + user.UserDirectory + "/" + user.UserId, RESTMethod.Get, null, sessions => sessions);
        }
    }
}
