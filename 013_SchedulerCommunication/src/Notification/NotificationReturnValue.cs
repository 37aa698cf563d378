/*
 * Holds one Guid in a public, settable property named value, nothing else.
 */
using System;

namespace Scheduler.Communication.Notification
{

    public class NotificationReturnValue
    {
        public Guid value { get; set; }
    }

}
