/*
 * Maps a notification event type to its topic string; only UpdateApp has one, and any other value
 * throws ArgumentOutOfRangeException.
 */
using System;

namespace AppDistributionService.Model
{
    public static class EventTypeExtensions
    {
        public static string Topic(this NotificationEventType eventType)
        {
            switch (eventType)
            {
                case NotificationEventType.UpdateApp:
                    return "app.update";
                default:
                    throw new ArgumentOutOfRangeException(nameof(eventType), eventType, null);
            }
        }

    }
}
