using System.IO;
using ServiceControl;
using Xunit;

namespace Installer.Tests
{
    /// <summary>One run of the example package per operation.</summary>
    [Collection("Machine state")]
    public class OperationTests
    {
        [Fact]
        public void Help_PrintsUsage()
        {
            using (var product = new ExampleProduct())
            {
                string output;
                // -? is the help switch; it exits with 0 and prints usage text that lists the
                // unpack option with its FOLDER argument.
                Assert.Equal(0, product.Run("-?", out output));
                Assert.Contains("-unpack FOLDER", output);
            }
        }

        [Fact]
        public void Install_AppliesFilesRegistersUpdateAndRestartsService()
        {
            using (var product = new ExampleProduct())
            {
                string output;
                // After install, the settings carry 1.0.1, the release notes are added, the old
                // notes are removed and one patch is registered. The output shows the service was
                // stopped, yet it is running again afterwards.
                Assert.Equal(0, product.Run("-install", out output));

                Assert.Contains("version=1.0.1", File.ReadAllText(product.SettingsFile));
                Assert.True(File.Exists(product.ReleaseNotesFile));
                Assert.False(File.Exists(product.OldNotesFile));
                Assert.True(product.IsPatchInstalled);
                Assert.Contains("Stopping service " + ExampleProduct.ServiceName, output);
                Assert.Equal(ServiceState.Running, ServiceControlManager.QueryServiceStatus(ExampleProduct.ServiceName));
            }
        }

        [Fact]
        public void Uninstall_RestoresBaseline()
        {
            using (var product = new ExampleProduct())
            {
                string output;
                Assert.Equal(0, product.Run("-install", out output));
                // Uninstalling after an install must restore the baseline's exact file contents,
                // drop the added notes and leave no patch registered.
                Assert.Equal(0, product.Run("-uninstall", out output));

                Assert.Equal("version=1.0.0", File.ReadAllText(product.SettingsFile));
                Assert.Equal("old notes", File.ReadAllText(product.OldNotesFile));
                Assert.False(File.Exists(product.ReleaseNotesFile));
                Assert.False(product.IsPatchInstalled);
            }
        }

        [Fact]
        public void Unpack_WritesPayloadToFolder()
        {
            using (var product = new ExampleProduct())
            {
                var folder = Path.Combine(product.Folder, "unpacked");
                string output;
                // The folder is quoted because it lies under the temp path, which may contain
                // spaces. Unpack writes the 1.0.1 payload there but leaves the installed settings
                // at 1.0.0.
                Assert.Equal(0, product.Run("-unpack \"" + folder + "\"", out output));

                Assert.Contains("version=1.0.1", File.ReadAllText(Path.Combine(folder, "conf", "settings.ini")));
                Assert.True(File.Exists(Path.Combine(folder, "docs", "release-notes.txt")));
                Assert.Equal("version=1.0.0", File.ReadAllText(product.SettingsFile));
            }
        }

        [Fact]
        public void Ui_AppliesOnUsersChoice()
        {
            using (var product = new ExampleProduct())
            {
                string output;
                // No arguments select the UI operation; here the choice comes from
                // GARVOVEX_INSTALLER_UI instead of stdin, and choosing apply installs the patch.
                Assert.Equal(0, product.Run("", out output, uiChoices: "apply"));
                Assert.True(product.IsPatchInstalled);
            }
        }

        [Fact]
        public void Ui_CancelExitsWithOneAndChangesNothing()
        {
            using (var product = new ExampleProduct())
            {
                string output;
                // With no UI choice in the environment, the choice is read from stdin; cancel
                // gives exit status 1 rather than Failed and changes nothing.
                Assert.Equal(1, product.Run("", out output, stdin: "cancel\n"));
                Assert.False(product.IsPatchInstalled);
                Assert.Equal("version=1.0.0", File.ReadAllText(product.SettingsFile));
            }
        }

        [Fact]
        public void MissingPrerequisite_FailsWithoutChanges()
        {
            using (var product = new ExampleProduct())
            {
                // Disabling the service breaks a prerequisite, so the install must end with
                // Failed, name the service in its message, and leave files and registration as
                // they were.
                ServiceControlManager.ChangeStartType(ExampleProduct.ServiceName, ServiceStartType.Disabled);
                string output;
                Assert.Equal(ExampleProduct.Failed, product.Run("-install", out output));

                Assert.Contains("The service " + ExampleProduct.ServiceName + " is disabled.", output);
                Assert.Equal("version=1.0.0", File.ReadAllText(product.SettingsFile));
                Assert.False(product.IsPatchInstalled);
            }
        }

        [Fact]
        public void BadArgument_FailsAsInvalidCommandLine()
        {
            using (var product = new ExampleProduct())
            {
                string output;
                // An unknown option next to a valid one fails the whole command line before any
                // change is made.
                Assert.Equal(ExampleProduct.Failed, product.Run("-install -bogus", out output));
                Assert.Contains("Update failed: Invalid command line", output);
                Assert.False(product.IsPatchInstalled);
            }
        }
    }
}
