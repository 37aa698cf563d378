using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IPatchUninstaller
    {
        /// <summary>Restores the files the update changed and removes its registration.</summary>
        void Uninstall(InstalledPatch patch);
    }
}
