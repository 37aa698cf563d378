using System;
using Proxy.Domain.Model;

namespace Proxy.Notification
{
    /// <summary>
    /// One repository change, as raised by IQrsNotifier.NotificationEvent.
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(ExternalChangeInfo changeInfo)
        {
            ChangeInfo = changeInfo;
        }

        public ExternalChangeInfo ChangeInfo { get; }
    }
}
