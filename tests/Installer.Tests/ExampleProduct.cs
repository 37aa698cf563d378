using System;
using System.Diagnostics;
using System.IO;
using Garvovex.Installer.Domain;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Utility;
using Garvovex.Installer.Utility.Registration;
using ServiceControl;
using WindowsInstaller;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// The example update's baseline product, installed afresh in a temp folder for each test through the
    /// Windows Installer and service control manager stand-ins (Mono's registry, machine hive), and the
    /// example package run as the program runs: `mono ExampleUpdate.exe ARGS`.
    /// </summary>
    public sealed class ExampleProduct : IDisposable
    {
        public const string ServiceName = "GarvovexExampleService";

        /// <summary>Main's -1 as the exit status of a Linux process (its low 8 bits).</summary>
        public const int Failed = 255;

        public ExampleProduct()
        {
            Manifest = new ManifestExtractor(new XmlHelper(), new EmbeddedFileHelper()).ExtractManifest();
            // A new GUID per instance keeps each test's folder apart from the others; Dispose
            // deletes the folder.
            Folder = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "conf"));
            Directory.CreateDirectory(Path.Combine(Folder, "docs"));
            // These are the baseline contents the update is expected to replace (settings) and
            // remove (old notes), and the tests compare against these exact strings.
            File.WriteAllText(SettingsFile, "version=1.0.0");
            File.WriteAllText(OldNotesFile, "old notes");

            foreach (var patch in new RegistryManager().GetInstalledPatches(Manifest.ProductCode))
                new RegistryManager().UnregisterPatch(patch.ProductCode, patch.PatchCode);
            Msi.RegisterProduct(Manifest.ProductCode, Manifest.BaselineDisplayName, Manifest.BaselineVersion, Folder);
            // Creating and starting the service gives the install a running service to stop and
            // restart, and gives the disabled-service test a prerequisite it can break.
            ServiceControlManager.CreateService(ServiceName, ServiceName, Path.Combine(Folder, "bin", "server.exe"), ServiceStartType.Automatic);
            ServiceControlManager.StartService(ServiceName);
        }

        public InstallManifest Manifest { get; private set; }
        public string Folder { get; private set; }
        public string SettingsFile { get { return Path.Combine(Folder, "conf", "settings.ini"); } }
        public string OldNotesFile { get { return Path.Combine(Folder, "docs", "old-notes.txt"); } }
        public string ReleaseNotesFile { get { return Path.Combine(Folder, "docs", "release-notes.txt"); } }

        public bool IsPatchInstalled
        {
            // This is true only when exactly one patch is registered for the product, so an older
            // update still registered beside the new one reads as false.
            get { return new RegistryManager().GetInstalledPatches(Manifest.ProductCode).Count == 1; }
        }

        public int Run(string arguments, out string output, string uiChoices = null, string stdin = null)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExampleUpdate.exe");
            // The exe path is quoted so a base directory with spaces stays one argument; the
            // test's arguments follow as raw command-line text.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            // The variable is set even when there are no choices, so the child does not inherit a
            // value from the test host's own environment.
            start.EnvironmentVariables["GARVOVEX_INSTALLER_UI"] = uiChoices ?? string.Empty;
            using (var process = Process.Start(start))
            {
                if (stdin != null)
                    process.StandardInput.Write(stdin);
                // Closing stdin lets a prompt that reads input see end of stream instead of
                // blocking until the timeout.
                process.StandardInput.Close();
                // Stderr is drained in the background while stdout is read to its end, so neither
                // pipe can fill up and stall the child.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "the installer did not exit");
                // Stderr text is appended after all of stdout, so the relative order of the two
                // streams is not kept.
                output += error.Result;
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            // Removes, in order, the patch an install registered, the backup kept under the patch
            // code, the product, the service and the folder.
            foreach (var patch in new RegistryManager().GetInstalledPatches(Manifest.ProductCode))
                new RegistryManager().UnregisterPatch(patch.ProductCode, patch.PatchCode);
            var backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                      "Garvovex", "Installer", "Backup", Manifest.PatchCode);
            if (Directory.Exists(backup))
                Directory.Delete(backup, true);
            Msi.UnregisterProduct(Manifest.ProductCode);
            ServiceControlManager.DeleteService(ServiceName);
            Directory.Delete(Folder, true);
        }
    }
}
