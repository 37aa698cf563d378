using System;

namespace Proxy.Notification
{
    /// <summary>
    /// The handle the repository returns for a notification registration; the lowercase property
    /// name is the repository's.
    /// </summary>
    public class NotificationReturnValue
    {
        public Guid value { get; set; }
    }
}
