namespace AppDistributionService.Notifications.Model
{
    /// <summary>
    ///     Defined in the Sense API
    /// </summary>
    public enum ChangeType
    {
        /// <summary>
        /// Zero value, so an unset or missing change type reads as Undefined.
        /// </summary>
        Undefined,
        Add,
        Update,
        Delete
    }
}
