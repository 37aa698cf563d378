using System.Collections.Generic;
using System.IO;
using Garvovex.Installer.Domain;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Utility;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Registration;
using WindowsInstaller;
using Xunit;

namespace Installer.Tests
{
    /// <summary>The rules the operations rest on: command line, validation, old updates, rollback.</summary>
    [Collection("Machine state")]
    public class RuleTests
    {
        [Fact]
        public void CommandLine_MapsOptionsAndRejectsConflicts()
        {
            var manager = new CommandLineManager();

            // Options match regardless of letter case and of a leading slash or dash. Unpack and
            // log each take the next argument as their value, and startservices is a flag.
            var unpack = manager.HandleCommandLine(new[] { "/UNPACK", "out", "-log", "x.log", "-startservices" });
            Assert.Equal(CommandLineInstallOperationEnum.Unpack, unpack.LaunchOperation);
            Assert.Equal("out", unpack.UnpackPath);
            Assert.Equal("x.log", unpack.LogPath);
            Assert.True(unpack.StartServices);

            // Empty arguments fall back to the UI operation, and two operations together give
            // Incompatible instead of throwing. Unpack without its folder throws.
            Assert.Equal(CommandLineInstallOperationEnum.Ui, manager.HandleCommandLine(new string[0]).LaunchOperation);
            Assert.Equal(CommandLineInstallOperationEnum.Incompatible,
                         manager.HandleCommandLine(new[] { "-install", "-uninstall" }).LaunchOperation);
            Assert.Throws<System.ArgumentException>(() => manager.HandleCommandLine(new[] { "-unpack" }));
        }

        [Fact]
        public void Validation_RequiresBaselineAndNoNewerUpdate()
        {
            using (var product = new ExampleProduct())
            {
                var registry = new RegistryManager();
                var validator = new InstallValidator(new WindowsInstallerWrapper(registry), registry, new FileSystemManager());
                // On the fresh baseline, install is valid and uninstall is not, because no patch
                // is registered yet.
                Assert.True(validator.ValidateInstall(product.Manifest).IsValid);
                Assert.False(validator.ValidateUninstall(product.Manifest).IsValid);

                // Registering the product again at 0.9.0 makes validation reject a version other
                // than the baseline and name that version in its message.
                Msi.RegisterProduct(product.Manifest.ProductCode, "Garvovex Example Server", "0.9.0", product.Folder);
                Assert.Contains("version 0.9.0 is installed", validator.ValidateInstall(product.Manifest).Message);

                Msi.UnregisterProduct(product.Manifest.ProductCode);
                Assert.Contains("is not installed", validator.ValidateInstall(product.Manifest).Message);

                // Restores the 1.0.0 baseline; a 2.0.0 patch under the same product then makes
                // validation refuse the example update. Dispose unregisters that patch.
                Msi.RegisterProduct(product.Manifest.ProductCode, "Garvovex Example Server", "1.0.0", product.Folder);
                registry.RegisterPatch(OtherPatch(product, "2.0.0"), "Garvovex Example Server");
                Assert.Contains("A newer update", validator.ValidateInstall(product.Manifest).Message);
            }
        }

        [Fact]
        public void Install_RemovesOlderUpdateFirst()
        {
            using (var product = new ExampleProduct())
            {
                // Registers an older update whose file list adds docs/older.txt, with that file on
                // disk. The install must remove that update first, deleting the file, so only the
                // example's own patch code stays registered.
                var older = OtherPatch(product, "1.0.0");
                older.Files.Add("Add|docs/older.txt");
                File.WriteAllText(Path.Combine(product.Folder, "docs", "older.txt"), "from the older update");
                new RegistryManager().RegisterPatch(older, "Garvovex Example Server");

                string output;
                Assert.Equal(0, product.Run("-install", out output));

                Assert.False(File.Exists(Path.Combine(product.Folder, "docs", "older.txt")));
                var patches = new RegistryManager().GetInstalledPatches(product.Manifest.ProductCode);
                Assert.Single(patches);
                // Patch codes are compared ignoring case, so a difference only in letter case
                // still passes.
                Assert.Equal(product.Manifest.PatchCode, patches[0].PatchCode, ignoreCase: true);
            }
        }

        [Fact]
        public void FailedFileChange_RollsBackAndFails()
        {
            using (var product = new ExampleProduct())
            {
                // A folder where the update adds a file makes that write fail after the replace.
                Directory.CreateDirectory(product.ReleaseNotesFile);
                string output;
                // The exit is Failed and the output reports the rollback. settings.ini, replaced
                // before the failing write, is back at 1.0.0, and no patch is left registered.
                Assert.Equal(ExampleProduct.Failed, product.Run("-install", out output));

                Assert.Contains("rolled back", output);
                Assert.Equal("version=1.0.0", File.ReadAllText(product.SettingsFile));
                Assert.False(product.IsPatchInstalled);
            }
        }

        private static InstalledPatch OtherPatch(ExampleProduct product, string version)
        {
            // The last two digits of PatchCode come from the version without its dots: 2.0.0 gives
            // 200, cut to 20, and 1.0.0 gives 10. BackupPath lies inside the product folder, so it
            // goes away when Dispose deletes that folder.
            return new InstalledPatch
            {
                ProductCode = product.Manifest.ProductCode,
                PatchCode = "{00000000-0000-0000-0000-0000000000" + version.Replace(".", "").Substring(0, 2) + "}",
                DisplayName = "Older update",
                Version = version,
                InstallLocation = product.Folder,
                BackupPath = Path.Combine(product.Folder, "older-backup"),
                Files = new List<string>()
            };
        }
    }
}
