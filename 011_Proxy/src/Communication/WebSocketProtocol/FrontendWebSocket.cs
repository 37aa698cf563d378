/*
 * Wraps the browser's client stream as a websocket and sends client notifications over it as JSON
 * text frames. SendClientMessage always calls the caller's callback, whether the frame was sent,
 * skipped or failed, so callers can chain the next step without handling send errors.
 * SendClientMessageAndClose builds on this to close the socket afterwards.
 */
using System;
using System.Globalization;
using System.Reflection;
using Proxy.Monitoring;
using Proxy.Util;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.WebSocketProtocol {
    [IoCInstancePerLifetime]
    public sealed class FrontendWebSocket : WebSocket, IFrontendWebSocket {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private readonly IQSLog _systemLog;
        private readonly IQSLog _serviceLog;

        public FrontendWebSocket(IProxyWebSocketDependencies dependencies) : base(dependencies.GetWsConfigAndRegister(dependencies.ConnectionData.ClientStream, false, ProxyPerformanceCounter.ActiveClientWebsockets), dependencies.CommLogManager, dependencies.NewHandshake) {
            var logManager = dependencies.ServiceLogManager;
            _systemLog = logManager.GetLogger(Facility.Proxy, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.ProxyServiceOperations, _declaringType);
        }

        public override bool IsProxy => true;

        public void SendClientMessage(ClientMessage message, Action onMessageSent) {
            if (message == null || message.Method == ClientMessageMethod.None || CloseSent) {
                // Client message does not matter if the websocket is refusing more messages or if it's a none method
                onMessageSent.Invoke();
                return;
            }

            Send(new Frame(WebSocketOpcode.Text, false, message.JsonBytes), onMessageSent,
                exception => {
                    // string.Format has no placeholders here, so the fixed text is appended right
                    // after the exception message.
                    var errorMessage = exception.Message + string.Format(CultureInfo.InvariantCulture, "Failed to send client notification");
                    ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.LoginDescription, errorMessage, exception.HResult, "Failed to send client notification");
                    _systemLog.Warn("Failed to send client notification", exception);
                    // The failure goes to both the service log and the system log, then counts as
                    // completion; the exception is not passed to the caller.
                    onMessageSent.Invoke();
                });
        }

        public void SendClientMessageAndClose(ClientMessage message, Action onMessageSent)
            => SendClientMessage(message, () => {
                    // Runs in every case the inner callback does, so a normal-closure close frame
                    // is sent even when the message was skipped or its send failed.
                    SendClose(WebSocketCloseCode.NormalClosure);
                    onMessageSent.Invoke();
                });

        public DateTime LastActivity { get; private set; }

        public void UpdateLastActivity() => LastActivity = DateTime.UtcNow;
    }
}
