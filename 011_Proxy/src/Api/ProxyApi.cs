/*
 * Serves the proxy's REST routes. Ticket requests go to the approve-user handler, and session and
 * user routes go through Call to the session client of a virtual proxy. Module errors go to the
 * system log, and change notifications go to the QRS notifier. Status and health read the process
 * and its performance counters. Routes without a virtual proxy name pass null, which Call maps to
 * the empty prefix. Call turns the callback-style session client into a blocking answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using AuthenticationLogic;
using ModuleBase;
using Newtonsoft.Json.Linq;
using Proxy.Core;
using Proxy.DefaultModules.Authentication;
using Proxy.Domain.Model;
using Proxy.Monitoring;
using Proxy.Notification;
using Proxy.Settings;
using SessionLogic;
using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.Logging;

namespace Proxy.Api
{
    /// <summary>
    /// The proxy's REST API. Session and user routes go to the session module of the virtual
    /// proxy (the default one, prefix "", when none is named) and wait for its answer.
    /// </summary>
    public class ProxyApi : IProxyApi
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        /// <summary>
        /// The limit for each session-module call; once it passes, the caller gets 504 while a
        /// later answer from the module lands in a task that nobody reads.
        /// </summary>
        private static readonly TimeSpan ModuleTimeout = TimeSpan.FromSeconds(30);
        private readonly IVirtualProxyRepository _virtualProxyRepository;
        private readonly IApproveUserHandler _approveUserHandler;
        private readonly IQrsNotifier _qrsNotifier;
        private readonly IPerformanceInfo _performanceInfo;
        private readonly IQSLog _systemLog;

        public ProxyApi(IVirtualProxyRepository virtualProxyRepository, IApproveUserHandler approveUserHandler, IQrsNotifier qrsNotifier,
            IPerformanceInfo performanceInfo, IQSLogManager logManager)
        {
            _virtualProxyRepository = virtualProxyRepository;
            _approveUserHandler = approveUserHandler;
            _qrsNotifier = qrsNotifier;
            _performanceInfo = performanceInfo;
            // Each instance takes its own logger from the manager, under the system facility.
            _systemLog = logManager.GetLogger(Facility.System, _declaringType);
        }

        /// <summary>
        /// Delegates with a null virtual proxy, as every route without a virtual proxy name does.
        /// </summary>
        public TicketResponse PostTicket(TicketRequest request) => PostTicketForVirtualProxy(request, null);

        public TicketResponse PostTicketForVirtualProxy(TicketRequest request, string virtualproxy)
        {
            // A null request, or an empty directory or user id, is rejected with 400 before any
            // user is built.
            if (request == null || string.IsNullOrEmpty(request.UserDirectory) || string.IsNullOrEmpty(request.UserId))
            {
                throw BackendException.BadRequest(() => "UserDirectory and UserId are required");
            }

            var user = new BaseUser(request.UserDirectory, request.UserId, request.Attributes);
            return _approveUserHandler.ApproveThrowBackendException(request.TargetId, user, virtualproxy);
        }

        public SessionData[] GetUser(string directory, string id) => GetUserForVirtualProxy(null, directory, id);

        /// <summary>
        /// The client gets a new BaseUser built from directory and id, and answers through the
        /// handler that Call supplies.
        /// </summary>
        public SessionData[] GetUserForVirtualProxy(string virtualproxy, string directory, string id) =>
            Call<SessionData[]>(virtualproxy, (client, handler) => client.GetUser(new BaseUser(directory, id), handler));

        public SessionData[] DeleteUser(string directory, string id) => DeleteUserForVirtualProxy(null, directory, id);

        public SessionData[] DeleteUserForVirtualProxy(string virtualproxy, string directory, string id) =>
            Call<SessionData[]>(virtualproxy, (client, handler) => client.DeleteUser(new BaseUser(directory, id), handler));

        public SessionData GetSession(string id) => GetSessionForVirtualProxy(null, id);

        /// <summary>
        /// Only this route turns a null answer into 404; the other routes return whatever the
        /// module gave, null included.
        /// </summary>
        public SessionData GetSessionForVirtualProxy(string virtualproxy, string id) =>
            Call<SessionData>(virtualproxy, (client, handler) => client.GetSession(id, handler)) ?? throw BackendException.NotFound(() => "No session " + id);

        public SessionData[] GetSessions() => GetSessionsForVirtualProxy(null);

        public SessionData[] GetSessionsForVirtualProxy(string virtualproxy) =>
            Call<SessionData[]>(virtualproxy, (client, handler) => client.GetSessions(handler));

        public AddedSession PostSession(SessionData session) => PostSessionForVirtualProxy(session, null);

        public AddedSession PostSessionForVirtualProxy(SessionData session, string virtualproxy)
        {
            // A null body gives 400 before the virtual proxy is checked, so a request with a bad
            // proxy name and no session reports the missing session.
            if (session == null)
            {
                throw BackendException.BadRequest(() => "A session is required");
            }

            return Call<AddedSession>(virtualproxy, (client, handler) => client.PostSession(session, handler));
        }

        public DeletedSession DeleteSession(string id) => DeleteSessionForVirtualProxy(null, id);

        public DeletedSession DeleteSessionForVirtualProxy(string virtualproxy, string id) =>
            Call<DeletedSession>(virtualproxy, (client, handler) => client.DeleteSession(id, handler));

        public void PostError(ModuleError error)
        {
            // The null-conditional reads let a null error be logged instead of throwing.
            _systemLog.ErrorFormat("Error reported by a module for user {0}\\{1}: {2}", error?.UserDirectory, error?.UserId, error?.Message);
        }

        public void GetNotification(List<ExternalChangeInfo> changeInfos)
        {
            _qrsNotifier.HandleNotifications(changeInfos);
        }

        /// <summary>
        /// Reports QPSMain's running flag, the same value HealthCheck puts under running.
        /// </summary>
        public bool GetStatus() => QPSMain.IsRunning;

        public string HealthCheck()
        {
            // The Process object is disposed once its values are read; StartTime is converted to
            // UTC and written in round-trip ("o") format.
            using (var process = Process.GetCurrentProcess())
            {
                // Returned as compact JSON text rather than as a JObject.
                return new JObject
                {
                    ["running"] = QPSMain.IsRunning,
                    ["started"] = process.StartTime.ToUniversalTime().ToString("o"),
                    ["memoryBytes"] = process.WorkingSet64,
                    ["activeConnections"] = _performanceInfo.GetValue(ProxyPerformanceCounter.ActiveConnections),
                    ["activeSessions"] = _performanceInfo.GetValue(ProxyPerformanceCounter.ActiveSessions),
                    ["tickets"] = _performanceInfo.GetValue(ProxyPerformanceCounter.Tickets)
                }.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// An unknown virtual proxy gives 404, a module that does not answer in time 504.
        /// </summary>
        private T Call<T>(string virtualproxy, Action<DefaultModules.Session.ISessionClient, AsyncHandler<T>> call)
        {
            // Null maps to the empty prefix; an explicit empty string gives the same prefix.
            var prefix = virtualproxy ?? string.Empty;
            // Checked first, so GetProxyFromPrefix below is only called with a known prefix.
            if (!_virtualProxyRepository.ContainsPrefix(prefix))
            {
                throw BackendException.NotFound(() => "Unknown virtual proxy: " + prefix);
            }

            // TrySetResult and TrySetException make any callback after the first one a no-op.
            var answer = new TaskCompletionSource<T>();
            call(_virtualProxyRepository.GetProxyFromPrefix(prefix).SessionClient,
                new AsyncHandler<T>(result => answer.TrySetResult(result), ex => answer.TrySetException(ex)));
            // Blocks the request thread for up to 30 seconds; if the module reported an exception
            // through the handler, Wait rethrows it wrapped in an AggregateException.
            if (!answer.Task.Wait(ModuleTimeout))
            {
                throw BackendException.Status(System.Net.HttpStatusCode.GatewayTimeout);
            }

            // Reached only after the task completed successfully, so reading Result does not
            // block.
            return answer.Task.Result;
        }
    }
}
