namespace AppDistributionService.Model
{
    /// <summary>
    /// Maps to the supported event types this service supports
    /// </summary>
    public enum NotificationEventType
    {
        /// <summary>
        /// The only event type supported.
        /// </summary>
        UpdateApp = 0
    }
}
