/*
 * Carries a connection state and its URI; both are set only in the constructor because the setters
 * are private.
 */
using System;

namespace Scheduler.Communication.Wrapper.Slave
{
    public class ConnectionStatusEventArgs
    {
        public bool IsConnected { get; private set; }
        public Uri Uri { get; private set; }

        public ConnectionStatusEventArgs(bool isConnected, Uri uri)
        {
            IsConnected = isConnected;
            Uri = uri;
        }
    }
}
