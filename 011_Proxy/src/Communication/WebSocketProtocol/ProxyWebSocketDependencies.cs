/*
 * Holds the per-connection services a proxied WebSocket needs and ties the connection to an
 * active-WebSocket performance counter. The constructor rejects null for each dependency and opens
 * a system logger. GetWsConfigAndRegister remembers the counter it is given, increments it, and
 * builds a WebSocketConfiguration from the stream, the request headers and header-parsing limits
 * taken from proxy settings. Dispose decrements that same counter, so it should follow a
 * GetWsConfigAndRegister call; without one, Dispose only logs an error.
 */
using System;
using System.Reflection;
using Proxy.Core.Connection;
using Proxy.Settings;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Garvovex.Sense.Communication.Log;
using Garvovex.Sense.Logging;
using Proxy.Monitoring;

namespace Proxy.Communication.WebSocketProtocol
{
    public sealed class ProxyWebSocketDependencies : IProxyWebSocketDependencies, IDisposable
    {
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;
        private readonly IPerformanceInfo _performanceInfo;
        private readonly IProxyConfiguration _configuration;
        private readonly IQSLog _systemLog;
        /// <summary>
        /// Stays null until GetWsConfigAndRegister runs; Dispose checks it to see whether there is
        /// a counter to decrement.
        /// </summary>
        private ProxyPerformanceCounter? _activeWebsocketsCounter;

        public ProxyWebSocketDependencies(
            IConnectionData connectionData,
            IPerformanceInfo performanceInfo,
            IProxyConfiguration configuration,
            ICommLogManager commLogManager,
            IQSLogManager logManager,
            Func<ParseHeaderConfig, IWebSocketHandshake> newWebSocketHandshake)
        {
            if (connectionData == null) throw new ArgumentNullException("connectionData");
            if (performanceInfo == null) throw new ArgumentNullException("performanceInfo");
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (commLogManager == null) throw new ArgumentNullException("commLogManager");
            if (logManager == null) throw new ArgumentNullException("logManager");
            if (newWebSocketHandshake == null) throw new ArgumentNullException("newWebSocketHandshake");

            _performanceInfo = performanceInfo;
            _configuration = configuration;

            ConnectionData = connectionData;
            CommLogManager = commLogManager;
            ServiceLogManager = logManager;
            NewHandshake = newWebSocketHandshake;

            _systemLog = ServiceLogManager.GetLogger(Facility.System, _declaringType);
        }

        public void Dispose()
        {
            // No counter was registered, so nothing was incremented, and a decrement here would
            // unbalance the count.
            if (!_activeWebsocketsCounter.HasValue)
            {
                _systemLog.Error("PerformanceInfo wasn't specified in dispose! Not decrementing any counter!");
                return;
            }
            _performanceInfo.DecrementCounter(_activeWebsocketsCounter.Value);
        }

        public IConnectionData ConnectionData { get; private set; }
        public ICommLogManager CommLogManager { get; private set; }
        public IQSLogManager ServiceLogManager { get; private set; }

        public Func<ParseHeaderConfig, IWebSocketHandshake> NewHandshake { get; private set; }

        public WebSocketConfiguration GetWsConfigAndRegister(
            IAsyncStream stream,
            bool isClient,
            ProxyPerformanceCounter activeWebsocketsCounter)
        {
            // The counter is stored before it is incremented so that Dispose later decrements
            // exactly the counter raised here.
            _activeWebsocketsCounter = activeWebsocketsCounter;
            _performanceInfo.IncrementCounter(_activeWebsocketsCounter.Value);

            // isClient is passed through unchanged, and the parse limits are read from the current
            // settings on every call rather than cached.
            return new WebSocketConfiguration(stream, ConnectionData.Request.Headers, isClient, FetchConfig());
        }

        private ParseHeaderConfig FetchConfig()
        {
            var serviceSettings = _configuration.ProxySettings.ProxyService.Settings;
            return new ParseHeaderConfig
            {
                KeepAliveTimeoutMilliseconds = serviceSettings.KeepAliveTimeoutSeconds * 1000,
                MaxHeaderLines = serviceSettings.MaxHeaderLines,
                MaxHeaderSizeBytes = serviceSettings.MaxHeaderSizeBytes
            };
        }
    }
}
