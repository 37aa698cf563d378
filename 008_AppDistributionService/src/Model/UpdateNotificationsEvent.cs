/*
 * Gives update notifications their own payload type with no added members.
 */
using AppDistributionService.Notifications.Model;

namespace AppDistributionService.Model
{
    public class UpdateNotificationsEvent : NotificationEventPayload
    {
    }
}
