using System.Collections.Generic;

namespace Garvovex.Installer.Domain.Entity
{
    /// <summary>
    /// An applied update as recorded in the registry: where it wrote, where the replaced files were
    /// saved, and what it did to each file ("Replace|path", "Add|path", "Delete|path"), so that it can be
    /// removed without its package.
    /// </summary>
    public class InstalledPatch
    {
        public string ProductCode { get; set; }
        public string PatchCode { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string InstallLocation { get; set; }
        public string BackupPath { get; set; }
        public List<string> Files { get; set; } = new List<string>();
    }
}
