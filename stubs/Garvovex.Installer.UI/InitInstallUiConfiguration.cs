// Stand-in for the installer's desktop UI assembly (absent, not rebuilt): what the installer hands the
// UI when it opens a view.
using System.Collections.Generic;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.UI.Enums;

namespace Garvovex.Installer.UI.Entities
{
    public class InitInstallUiConfiguration
    {
        public string BaselineVersion { get; set; }
        public string Version { get; set; }
        public string DisplayName { get; set; }
        public string ProductName { get; set; }
        public string ErrorMessage { get; set; }
        public List<ValidationMessageEntity> InitialValidationMessageEntities { get; set; }
        public bool IsInstall { get; set; }
        public bool UninstallOlderPatch { get; set; }
        public ViewTypes ViewType { get; set; }
    }
}
