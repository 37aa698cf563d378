/*
 * Local machine registry access: reading one value, and listing, recording and removing the
 * applied updates of a product, keyed by product code and patch code.
 */
using System.Collections.Generic;
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IRegistryManager
    {
        object GetLocalMachineValue(string keyPath, string valueName);
        List<InstalledPatch> GetInstalledPatches(string productCode);
        void RegisterPatch(InstalledPatch patch, string productName);
        void UnregisterPatch(string productCode, string patchCode);
    }
}
