/*
 * Installer outcome; Warning with Success false means services did not restart.
 */
namespace Garvovex.Installer.Domain.Entity
{
    public class InstallationResult
    {
        public bool Success { get; set; }
        public bool Warning { get; set; }
        public string ErrorMessage { get; set; }
    }
}
