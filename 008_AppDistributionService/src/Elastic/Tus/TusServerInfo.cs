/*
 * Server capabilities parsed from an OPTIONS response. All strings start empty and MaxSize starts
 * at 0, so missing headers leave safe defaults.
 */
namespace AppDistributionService.Elastic.Tus
{
	public class TusServerInfo
    {
        public TusServerInfo()
        {
            Version = string.Empty;
            SupportedVersions = string.Empty;
            Extensions = string.Empty;
            MaxSize = 0;
        }

        public string Version { get; set; }
        
        public string SupportedVersions { get; set; }
        
        public string Extensions { get; set; }
        
        public long MaxSize { get; set; }

        /// <summary>
        /// This is a substring test on the raw Tus-Extension text, so an empty list gives false.
        /// </summary>
        public bool SupportsDelete => Extensions.Contains("termination");
    }
}
