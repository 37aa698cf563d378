/*
 * Counts active streams: each wrapper raises the ActiveStreams performance counter when it is
 * built and lowers it when its WasDisposed event fires, so a wrapper that is never disposed leaves
 * the count raised.
 */
using System;
using System.Net.Sockets;
using Proxy.Monitoring;
using Garvovex.Sense.Communication.Communication.Tcp;

namespace Proxy.Communication.Tcp
{
    public class ProxyTcpClientWrapper : TcpClientWrapper, IProxyTcpClientWrapper
    {
        private readonly IPerformanceInfo _performanceInfo;

        public ProxyTcpClientWrapper(TcpClient client, IPerformanceInfo performanceInfo)
            : base(client)
        {
            if (performanceInfo == null)
                throw new ArgumentNullException("performanceInfo");

            _performanceInfo = performanceInfo;

            _performanceInfo.IncrementCounter(ProxyPerformanceCounter.ActiveStreams);

            // The handler is attached to this instance's own disposal event, pairing the decrement
            // with the increment above.
            WasDisposed += OnWasDisposed;
        }

        private void OnWasDisposed(object sender, EventArgs eventArgs)
        {
            _performanceInfo.DecrementCounter(ProxyPerformanceCounter.ActiveStreams);
        }
    }
}
