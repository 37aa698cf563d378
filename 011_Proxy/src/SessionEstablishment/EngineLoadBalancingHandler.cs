/*
 * Selects engine nodes for a connection in two asynchronous stages. First it posts a load
 * balancing request to the repository REST client and turns the returned nodes into ws or wss
 * URIs. It then passes those URIs to the virtual proxy's engine load balancing client for
 * reordering, and maps the reordered URIs back to their repository nodes. Results and failures
 * travel only through the onComplete and onError callbacks. A WebException is wrapped in a
 * LoadBalancingHandlerException with a localized message, and any other exception is passed on
 * unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LoadBalancingLogic;
using Proxy.Core;
using Proxy.Core.Connection;
using Proxy.DefaultModules.LoadBalancing;
using Proxy.Domain.Model;
using Proxy.Exceptions;
using Proxy.Localization;
using Proxy.Monitoring;
using Proxy.Util;
using AuditLog = Garvovex.Sense.Logging.AuditLog;
using QpsLog = Garvovex.Sense.Logging.SystemLog;
using Garvovex.Sense.ExtendedFramework;
using LoadBalancingResult = Proxy.Domain.Model.LoadBalancingResultExtended;
using ProxyRouteType = Garvovex.Sense.Communication.Communication.Proxy.ProxyRouteType;

namespace Proxy.SessionEstablishment
{
    public sealed class EngineLoadBalancingHandler : LoadBalancingHandler, IEngineLoadBalancingHandler
    {
        private readonly IEngineLoadBalancingHandlerDependencies _engineLoadBalancingHandlerDependencies;
        private readonly ILoadBalancingHandlerDependencies _loadBalancingHandlerDependencies;
        /// <summary>
        /// Dispose reads this lock's Disposed flag to decide whether to purge the base class cache.
        /// </summary>
        private readonly DisposeLock _disposeLock = new DisposeLock();

        // Key of app with id 'bad1d000-0000-0000-0000-0000000bad1d' should never be found, it's used if request was made with an malformed id.
        private static Guid BadAppId { get; } = Guid.Parse("bad1d000-0000-0000-0000-0000000bad1d");

        /// <summary>
        /// Both dependency objects are required, and a null for either throws
        /// ArgumentNullException. The base class receives the engine decision performance counter.
        /// </summary>
        public EngineLoadBalancingHandler(IEngineLoadBalancingHandlerDependencies engineLoadBalancingHandlerDependencies, ILoadBalancingHandlerDependencies dependencies) 
            : base(dependencies, ProxyPerformanceCounter.LoadBalancingDecisions)
        {
            _engineLoadBalancingHandlerDependencies = engineLoadBalancingHandlerDependencies ?? throw new ArgumentNullException(nameof(engineLoadBalancingHandlerDependencies));
            _loadBalancingHandlerDependencies = dependencies ?? throw new ArgumentNullException(nameof(dependencies));
        }

        public void Dispose()
        {
            // Dispose invalidates the lb cache.
            if (_disposeLock.Disposed)
            {
                return;
            }

            PurgeLoadBalancingCache();
        }

        protected override LoadBalancingKey RetrieveKey(IConnectionData connectionData)
        {
            // Keys are built from the connection's app name, so connections to the same app share
            // a key.
            return GetLbKey(connectionData.AppName());
        }

        /// <summary>
        /// The fallback key uses the hub app name with the same "app" kind.
        /// </summary>
        protected override LoadBalancingKey DefaultRequestKey => GetLbKey(ConnectionDataExtensions.HubAppName);

        protected override string GetServiceName()
        {
            return "Engine";
        }

        protected override void GetPossibleNodes(IConnectionData connectionData, Action<IList<Node>> onComplete, Action<Exception> onError)
        {
            // The repository lookup runs first, and only its success triggers the reordering step.
            // Both stages report failures to the same onError.
            GetPossibleEngines(connectionData, nodes => ChooseEnginesFromList(connectionData, nodes, onComplete, onError), onError);
        }

        private static LoadBalancingKey GetLbKey(string appName)
        {
            return new LoadBalancingKey(appName, "app");
        }

        private void ChooseEnginesFromList(IConnectionData connectionData, IList<Node> nodes, Action<IList<Node>> onComplete, Action<Exception> onError)
        {
            // The success path checks and maps the module's answer. On failure, only WebException
            // is wrapped in the module-specific localized message.
            var context = new AsyncHandler<LoadBalancingData>(
                connectionData,
                sortedEngines => ProcessEnginesFromLoadBalancingModule(connectionData, nodes, sortedEngines, onComplete, onError),
                exception =>
                {
                    if (exception is System.Net.WebException)
                    {
                        onError(new LoadBalancingHandlerException(() => string.Format(CultureInfo.InvariantCulture, QPS.proxy_sessionestablishment_failed_getting_engines_from_load_balancing, connectionData.AppName()), exception));
                    }
                    else
                    {
                        onError(exception);
                    }
                });

            // The module gets the app name and the candidate URIs in repository order. A null node
            // list is sent as an empty list.
            connectionData.VirtualProxy.EngineLoadBalancingClient.PrioritizeEngines(context, new LoadBalancingData { AppName = connectionData.AppName(), GarvovexSenseEngines = nodes?.Select(node => node.Uri).ToList() ?? new List<Uri>() });
        }

        private void ProcessEnginesFromLoadBalancingModule(IConnectionData connectionData, IList<Node> nodes, LoadBalancingData sortedEngines, Action<IList<Node>> onComplete, Action<Exception> onError)
        {
            // A response naming a different app is treated as a bad module reply. It is audited
            // and reported as a 500 error without calling onComplete.
            if (!connectionData.AppName().Equals(sortedEngines.AppName))
            {
                Func<string> logMsg = () => string.Format(CultureInfo.InvariantCulture, QPS.proxy_sessionestablishment_load_balancing_bad_appname, connectionData.Target.App, sortedEngines.AppName);
                // Bad response from module
                AuditLog.Error(new AuditLogData(connectionData), logMsg());
                onError(new LoadBalancingHandlerException(logMsg, 500, null));
                return;
            }

            // An empty reordered list means no engine can serve the app, so it is reported as a
            // 500 error.
            if (sortedEngines.GarvovexSenseEngines.Count == 0)
            {
                AuditLog.Warn(
                    new AuditLogData(connectionData),
                    string.Format(CultureInfo.InvariantCulture, QPS.proxy_sessionestablishment_load_balancing_no_engines_for_app, connectionData.AppName()));
                onError(new LoadBalancingHandlerException(() => string.Format(CultureInfo.InvariantCulture, "ProxyErrorCode.1001"), 500, null));
                return;
            }

            onComplete(sortedEngines.GarvovexSenseEngines.Select(engineUri => new Node(engineUri, nodes.FirstOrDefault(node => node.Host.Equals(engineUri.Host, StringComparison.OrdinalIgnoreCase))?.LoadBalancingNode)).ToList());
        }

        private void GetPossibleEngines(IConnectionData connectionData, Action<IList<Node>> onComplete, Action<Exception> onError)
        {
            var context = new AsyncHandler<LoadBalancingResult>(connectionData,
                result => ProcessEnginesFromRepository(connectionData, result, onComplete, onError),
                exception =>
                {
                    if (exception is System.Net.WebException)
                    {
                        // Could not get load balancing response from repository
                        QpsLog.Error(new QpsLogData(connectionData), "Request to repository to get engines failed", exception);
                        onError(new LoadBalancingHandlerException(() => string.Format(CultureInfo.InvariantCulture, QPS.proxy_sessionestablishment_failed_getting_engines_from_repository, connectionData.AppName()), exception));
                    }
                    else
                    {
                        onError(exception);
                    }
                });

            AuditLog.DebugFormat(new AuditLogData(connectionData), "Requesting engines from repository, app: {0}", connectionData.AppName());

            // Hub app requests and public API routes keep Guid.Empty as the app id.
            var appId = Guid.Empty;
            if (!(connectionData.Target.IsHubApp || connectionData.Request.RouteType == ProxyRouteType.PublicApi))
            {
                // For other requests the target app must parse as a GUID. If it does not, the
                // warning is logged and BadAppId is sent instead of failing locally, so the
                // repository still answers.
                if (!Guid.TryParse(connectionData.Target.App, out appId))
                {
                    AuditLog.WarnFormat(new AuditLogData(connectionData), "Request engine for invalid app: {0}", connectionData.Target.App);
                    appId = BadAppId;
                }
            }

            // The request identifies this proxy service and the virtual proxy prefix, marked as an
            // end-user request.
            var loadBalancingRequest = new LoadBalancingRequest
            {
                AppID = appId,
                ProxyID = _loadBalancingHandlerDependencies.ProxyConfiguration.ProxySettings.ProxyService.ID,
                ProxyPrefix = connectionData.VirtualProxy.Settings.Prefix,
                LoadBalancingPurpose = LoadBalancingPurposeEnum.EndUserRequest
            };

            _loadBalancingHandlerDependencies.Environment.LocalQrsRestClient.PostLoadBalancingRequest(context, loadBalancingRequest);
        }

        private void ProcessEnginesFromRepository(IConnectionData connectionData, LoadBalancingResult loadBalancingResult, Action<IList<Node>> onComplete, Action<Exception> onError)
        {
            // AppAssigned and AppOpened continue to node mapping. AppNotEnabled, BadRequest and
            // LoadBalancingFailed call onError with a 500 error and return. Any other code throws
            // ArgumentOutOfRangeException from inside the callback.
            switch (loadBalancingResult.LoadBalancingResultCode)
            {
                case LoadBalancingResultCode.AppAssigned:
                case LoadBalancingResultCode.AppOpened:
                    AuditLog.InfoFormat(new AuditLogData(connectionData), "Retrieved {0} engine(s) from repository, result code {1}, app: {2}", loadBalancingResult.Nodes.Count, loadBalancingResult.LoadBalancingResultCode, connectionData.AppName());
                    break;
                case LoadBalancingResultCode.AppNotEnabled:
                    AuditLog.InfoFormat(new AuditLogData(connectionData), "App is not enabled, result code {0}, app: {1}", loadBalancingResult.LoadBalancingResultCode, connectionData.AppName());
                    onError(new LoadBalancingHandlerException(() => string.Format(CultureInfo.InvariantCulture, QPS.proxy_sessionestablishment_load_balancing_app_not_enabled, connectionData.AppName()), 500, null));
                    return;
                case LoadBalancingResultCode.BadRequest:
                case LoadBalancingResultCode.LoadBalancingFailed:
                    QpsLog.ErrorFormat(new QpsLogData(connectionData), "Bad request to repository to get engines, load balancing result code: {0}", loadBalancingResult.LoadBalancingResultCode);
                    onError(new LoadBalancingHandlerException(() => string.Format(CultureInfo.InvariantCulture, QPS.proxy_sessionestablishment_failed_getting_engines_from_repository, connectionData.AppName()), 500, null));
                    return;
                default:
                    throw new ArgumentOutOfRangeException(nameof(loadBalancingResult));
            }

            // When the repository returns no nodes, an empty list still reaches onComplete, and
            // the empty-list check after reordering reports it.
            var nodes = new List<Node>();
            if (loadBalancingResult.Nodes.Count != 0)
            {
                var protocol = _engineLoadBalancingHandlerDependencies.ProxyEngineSsl ? "wss://" : "ws://";

                // Map resulting engine hostnames to load balancing nodes to retrieve node name when redirecting.
                nodes.AddRange(loadBalancingResult.Nodes.Select(node => new Node(new UriBuilder(protocol, node.HostName, node.EnginePort).Uri, node)));
            }

            onComplete(nodes);
        }
    }
}
