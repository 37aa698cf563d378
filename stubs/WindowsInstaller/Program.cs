// Stand-in for Windows Installer: command line to record or remove an installed product, as installing
// or removing its package would.
//   WindowsInstaller.exe register {ProductCode} "Product name" 1.0.0 /install/folder
//   WindowsInstaller.exe unregister {ProductCode}
//   WindowsInstaller.exe info {ProductCode}
using System;

namespace WindowsInstaller
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 5 && args[0] == "register")
            {
                Msi.RegisterProduct(args[1], args[2], args[3], args[4]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "unregister")
            {
                Msi.UnregisterProduct(args[1]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "info")
            {
                var name = Msi.GetProductInfo(args[1], Msi.ProductNameProperty);
                if (name == null)
                {
                    Console.WriteLine("Unknown product " + args[1]);
                    return 1605;
                }
                Console.WriteLine(name + " " + Msi.GetProductInfo(args[1], Msi.VersionStringProperty) + " in " +
                                  Msi.GetProductInfo(args[1], Msi.InstallLocationProperty));
                return 0;
            }
            Console.WriteLine("usage: WindowsInstaller.exe register CODE NAME VERSION FOLDER | unregister CODE | info CODE");
            return 1639;
        }
    }
}
