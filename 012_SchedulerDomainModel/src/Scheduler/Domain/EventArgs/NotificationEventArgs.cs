/*
 * Event arguments carrying one ExternalChangeInfo, which stays null until a caller sets
 * ChangeInfo.
 */
using Scheduler.Domain.Model;
using System;

namespace Scheduler.Domain.EventArgs
{
    public class NotificationEventArgs : System.EventArgs
    {
        public ExternalChangeInfo ChangeInfo { get; set; }

        public NotificationEventArgs() : base()
        {
        }
    }
}
