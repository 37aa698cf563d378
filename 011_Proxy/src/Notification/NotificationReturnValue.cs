using System;

namespace Proxy.Notification
{
    /// <summary>
    /// The handle the repository returns for a notification registration, sent as a plain JSON
    /// string (the conversion lets the JSON reader make this type from it).
    /// </summary>
    public class NotificationReturnValue
    {
        public Guid value { get; set; }

        public static implicit operator NotificationReturnValue(string handle) => new NotificationReturnValue { value = Guid.Parse(handle) };
    }
}
