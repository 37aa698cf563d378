/*
 * Holds the keep-alive interval in seconds and the service name used for the default subscription.
 */
using Garvovex.ServiceUtils.Persistence.Configuration;

namespace AppDistributionService.Notifications
{
    public class SubscriptionConfiguration
    {
        public int NotificationRenewalSeconds { get; set; }
        public string Target { get; set; }
    }
}
