/*
 * Reads and writes the local machine registry for the installer: single values for other checks,
 * and a per-product list of applied updates. RegisterPatch writes an update's record and its
 * uninstall listing, GetInstalledPatches reads the records back into InstalledPatch objects, and
 * UnregisterPatch deletes both keys. The Files value is stored as a multi-string, so the saved
 * action list keeps its order.
 */
using System.Collections.Generic;
using System.Linq;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Utility.Interfaces;
using Microsoft.Win32;

namespace Garvovex.Installer.Utility.Registration
{
    /// <summary>
    /// The local machine registry. An applied update is recorded under
    /// HKLM\SOFTWARE\Garvovex\Installer\Patches\{ProductCode}\{PatchCode}, and listed as an update of its
    /// product under HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{PatchCode}.
    /// </summary>
    public class RegistryManager : IRegistryManager
    {
        private const string PatchesKey = @"SOFTWARE\Garvovex\Installer\Patches";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public object GetLocalMachineValue(string keyPath, string valueName)
        {
            // Returns null when either the key or the value is missing; the key is disposed before
            // the method returns.
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                return key == null ? null : key.GetValue(valueName);
        }

        public List<InstalledPatch> GetInstalledPatches(string productCode)
        {
            var patches = new List<InstalledPatch>();
            using (var productKey = Registry.LocalMachine.OpenSubKey(PatchesKey + @"\" + productCode))
            {
                // A product with no updates recorded yields an empty list, not null.
                if (productKey == null)
                    return patches;

                foreach (var patchCode in productKey.GetSubKeyNames())
                {
                    using (var key = productKey.OpenSubKey(patchCode))
                    {
                        // Values read with 'as string' become null when missing or of another
                        // type, and a missing Files value becomes an empty list.
                        patches.Add(new InstalledPatch
                        {
                            ProductCode = productCode,
                            PatchCode = patchCode,
                            DisplayName = key.GetValue("DisplayName") as string,
                            Version = key.GetValue("Version") as string,
                            InstallLocation = key.GetValue("InstallLocation") as string,
                            BackupPath = key.GetValue("BackupPath") as string,
                            Files = ((key.GetValue("Files") as string[]) ?? new string[0]).ToList()
                        });
                    }
                }
            }
            return patches;
        }

        public void RegisterPatch(InstalledPatch patch, string productName)
        {
            // CreateSubKey opens the key if it already exists, so registering the same patch code
            // again overwrites its values.
            using (var key = Registry.LocalMachine.CreateSubKey(PatchesKey + @"\" + patch.ProductCode + @"\" + patch.PatchCode))
            {
                key.SetValue("DisplayName", patch.DisplayName);
                key.SetValue("Version", patch.Version);
                key.SetValue("InstallLocation", patch.InstallLocation);
                key.SetValue("BackupPath", patch.BackupPath);
                // MultiString keeps the action list in order, which Rollback relies on when the
                // record is read back.
                key.SetValue("Files", patch.Files.ToArray(), RegistryValueKind.MultiString);
            }
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + @"\" + patch.PatchCode))
            {
                key.SetValue("DisplayName", patch.DisplayName);
                key.SetValue("DisplayVersion", patch.Version);
                key.SetValue("ParentKeyName", patch.ProductCode);
                key.SetValue("ParentDisplayName", productName);
            }
        }

        public void UnregisterPatch(string productCode, string patchCode)
        {
            // With throwOnMissingSubKey set to false, a missing key raises no error, so
            // unregistering twice is harmless; the product key under Patches stays in place.
            Registry.LocalMachine.DeleteSubKeyTree(PatchesKey + @"\" + productCode + @"\" + patchCode, false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + @"\" + patchCode, false);
        }
    }
}
