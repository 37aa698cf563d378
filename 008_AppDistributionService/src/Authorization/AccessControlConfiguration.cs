namespace AppDistributionService.Authorization
{
    /// <summary>
    /// Maps the configuration for the "accessControl" key
    /// </summary>
    public interface IAccessControlConfiguration
    {
        /// <summary>
        /// Used to enable the accesss control verification on endpoints
        /// </summary>
        bool Enable { get; set; }
    }

    /// <summary>
    /// Enable is false by default, so access control stays off unless it is configured.
    /// </summary>
    public class AccessControlConfiguration : IAccessControlConfiguration
    {
        public bool Enable { get; set; }
    }
}
