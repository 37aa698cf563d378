/*
 * Validator's verdict: which operation, whether allowed, refusal message, older-updates removal.
 */
namespace Garvovex.Installer.Domain.Entity
{
    public class InstallConfiguration
    {
        public InstallOperation InstallOperation { get; set; }
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public bool UninstallOldPatch { get; set; }
    }
}
