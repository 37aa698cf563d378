using System;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Domain
{
    /// <summary>
    /// Reads the manifest the package embeds under the resource name InstallManifest.xml; the payload
    /// files it names are resources of the same assembly.
    /// </summary>
    public class ManifestExtractor : IManifestExtractor
    {
        public const string ManifestResourceName = "InstallManifest.xml";

        private readonly IXmlHelper _xmlHelper;
        private readonly IEmbeddedFileHelper _embeddedFileHelper;

        public ManifestExtractor(IXmlHelper xmlHelper, IEmbeddedFileHelper embeddedFileHelper)
        {
            _xmlHelper = xmlHelper;
            _embeddedFileHelper = embeddedFileHelper;
        }

        public InstallManifest ExtractManifest()
        {
            var xml = _embeddedFileHelper.ReadText(ManifestResourceName);
            if (xml == null)
                throw new InvalidOperationException(CommonStrings.MANIFEST_MISSING_MESSAGE);
            return _xmlHelper.Deserialize<InstallManifest>(xml);
        }
    }
}
