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

        /// <summary>The repository may answer the handle as a bare JSON string.</summary>
        public static implicit operator NotificationReturnValue(string handle) => new NotificationReturnValue { value = Guid.Parse(handle) };
    }
}
