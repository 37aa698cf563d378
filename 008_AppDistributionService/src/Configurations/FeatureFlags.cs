using AppDistributionService.Sense.Model;

namespace AppDistributionService.Configurations
{
    /// <summary>
    /// Model for the feature flags section of the configuration. 
    /// </summary>
    public class FeatureFlags
    {
        /// <summary>
        /// Wether the distribution service should use request chunked upload requests to Garvovex Engine.
        /// </summary>
        public bool ChunkedUploads { get; set; } = true;

        /// <summary>
        /// This default of "all" is also used whenever a configured value fails validation.
        /// </summary>
        private string _exportScope = "all";

        /// <summary>
        /// Type of packaging to use for packaging apps, supported values: disabled://, all//, schemaonly://, configurationonly//
        /// </summary>
        public string ExportScope
        {
            get => _exportScope;
            // An invalid value is silently replaced with "all" rather than throwing. When it is
            // valid, TryValidate may hand back a normalised form of it.
            set => _exportScope = ExportScopes.TryValidate(value, out value) ? value : "all";
        }
    }
}
