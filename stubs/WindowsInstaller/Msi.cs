// Stand-in for Windows Installer (msi.dll), which this machine lacks: it keeps the installed products
// where Windows lists them, under HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ProductCode}
// (Mono's registry, kept in files), and answers MsiGetProductInfo's questions from there.
using System;
using Microsoft.Win32;

namespace WindowsInstaller
{
    public static class Msi
    {
        // Property names as MsiGetProductInfo takes them.
        public const string ProductNameProperty = "ProductName";
        public const string VersionStringProperty = "VersionString";
        public const string InstallLocationProperty = "InstallLocation";

        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The value of one product property; null when the product is not installed
        /// (ERROR_UNKNOWN_PRODUCT) or the property is not set.
        /// </summary>
        public static string GetProductInfo(string productCode, string property)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\" + productCode))
            {
                if (key == null || !"1".Equals(Convert.ToString(key.GetValue("WindowsInstaller"))))
                    return null;
                return key.GetValue(ToValueName(property)) as string;
            }
        }

        /// <summary>What installing the product's package records.</summary>
        public static void RegisterProduct(string productCode, string productName, string version, string installLocation)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + @"\" + productCode))
            {
                key.SetValue("DisplayName", productName);
                key.SetValue("DisplayVersion", version);
                key.SetValue("InstallLocation", installLocation);
                key.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
            }
        }

        public static void UnregisterProduct(string productCode)
        {
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + @"\" + productCode, false);
        }

        private static string ToValueName(string property)
        {
            switch (property)
            {
                case ProductNameProperty: return "DisplayName";
                case VersionStringProperty: return "DisplayVersion";
                case InstallLocationProperty: return "InstallLocation";
                default: throw new ArgumentException("Unknown product property " + property, "property");
            }
        }
    }
}
