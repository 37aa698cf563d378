namespace AppDistributionService.Authorization
{
    /// <summary>
    /// Operations performed on entities
    /// </summary>
    public enum EntityOperation
    {
        /// <summary>
        /// Operations are mapped to security actions inside QrsAuthorizationService.IsAuthorized.
        /// </summary>
        Create = 0,
        Update,
        Delete
    }
}
