/*
 * Contract for reading the install manifest out of the package.
 */
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Domain.Interfaces
{
    public interface IManifestExtractor
    {
        InstallManifest ExtractManifest();
    }
}
