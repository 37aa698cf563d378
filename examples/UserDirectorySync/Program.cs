using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garvovex.Sense.UserDirectoryConnector;

namespace UserDirectorySync
{
    /// <summary>
    /// Does the repository service's part for one user directory connector: creates it from its type
    /// name, lists its configuration, sets the given settings, runs Setup and SyncUsers (all entries,
    /// then the named accounts) and prints the users and groups found.
    /// Usage: UserDirectorySync TYPE ["Setting name=value" ...] [-- account ...]
    /// TYPE is a connector class name (GenericLDAP, ApacheDs, ActiveDirectory, AdvancedLDAP) or a full type name.
    /// </summary>
    public static class Program
    {
        private const string ConnectorNamespace = "Repository.UserDirectoryConnectors.LDAP";

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: UserDirectorySync TYPE [\"Setting name=value\" ...] [-- account ...]");
                return 2;
            }
            int separator = Array.IndexOf(args, "--");
            string[] settingArgs = args.Skip(1).Take((separator < 0 ? args.Length : separator) - 1).ToArray();
            string[] accounts = separator < 0 ? new string[0] : args.Skip(separator + 1).ToArray();

            string typeName = args[0].Contains(".") ? args[0] : ConnectorNamespace + "." + args[0];
            Type type = Type.GetType(typeName + ", " + ConnectorNamespace, true);

            using (var connector = (IUserDirectoryConnector)Activator.CreateInstance(type))
            {
                try
                {
                    List<UdcSetting> configuration = connector.GetConfiguration().ToList();
                    foreach (string settingArg in settingArgs)
                    {
                        int eq = settingArg.IndexOf('=');
                        string name = eq < 0 ? settingArg : settingArg.Substring(0, eq);
                        UdcSetting setting = configuration.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (setting == null)
                        {
                            Console.Error.WriteLine("unknown setting '" + name + "'; the settings are: " + string.Join(", ", configuration.Select(s => s.Name)));
                            return 2;
                        }
                        setting.Value = eq < 0 ? "" : settingArg.Substring(eq + 1);
                    }

                    Console.WriteLine("Connector " + type.FullName);
                    foreach (UdcSetting setting in configuration)
                    {
                        Console.WriteLine("  [" + setting.Category(CultureInfo.InvariantCulture) + "] " + setting.Name + " = '" +
                                          (setting.Secret && !string.IsNullOrEmpty(setting.Value) ? "****" : setting.Value) + "'");
                    }

                    bool operational = connector.Setup((logType, message) => Console.Error.WriteLine("  log " + logType + ": " + message));
                    Console.WriteLine("Setup: operational=" + operational + ", directory '" + connector.UserDirectoryName + "', type '" + connector.UserDirectoryTypeLocalizedName + "'");

                    Print("All users and groups", connector.SyncUsers());
                    if (accounts.Length > 0)
                    {
                        Print("Accounts " + string.Join(", ", accounts), connector.SyncUsers(accounts));
                    }
                    return 0;
                }
                catch (Exception e)
                {
                    // What the connector raised: a UdcException (or one of its kinds) for the errors it
                    // checks, the LDAP library's exception for those it passes on.
                    Console.WriteLine("Error (" + e.GetType().FullName + "): " + e.Message);
                    return 1;
                }
            }
        }

        private static void Print(string title, IList<UdcEntity> entities)
        {
            Console.WriteLine(title + ": " + entities.Count(e => e.IsUser) + " users, " + entities.Count(e => !e.IsUser) + " groups");
            foreach (UdcEntity entity in entities.OrderBy(e => !e.IsUser).ThenBy(e => e.ExternalId, StringComparer.Ordinal))
            {
                Console.WriteLine("  " + (entity.IsUser ? "user  " : "group ") + entity.ExternalId + "  account '" + entity.Account + "'  name '" + entity.FullName + "'");
                foreach (UdcAttribute attribute in entity.Attributes.OrderBy(a => a.Type).ThenBy(a => a.Value, StringComparer.Ordinal))
                {
                    Console.WriteLine("      " + attribute.Type + ": " + attribute.Value);
                }
            }
        }
    }
}
