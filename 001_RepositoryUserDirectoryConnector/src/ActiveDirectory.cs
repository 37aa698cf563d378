/*
 * Configures a user directory connector for Active Directory on top of the generic LDAP connector.
 * The constructor sets AD-specific defaults and probes the global catalog so that Path starts at a
 * reachable server. FindRoot turns the configured path into an LDAPRoot whose domain qualifier is
 * the NetBIOS name of the matching domain partition. To find that name, it reads the configuration
 * naming context from RootDSE, works out the domain's distinguished name, and searches the
 * Partitions container for an entry whose nCName matches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.UserDirectoryConnectors.LDAP.Wrappers;
using CultureInfoExtensions = Garvovex.Sense.UserDirectoryConnector.CultureInfoExtensions;
using System.DirectoryServices;

namespace Repository.UserDirectoryConnectors.LDAP
{
    public class ActiveDirectory : GenericLDAP
    {
        private const string GlobalCatalogName = "GC";
        private const string NetBiosName = "nETBIOSName";
        private const string NCName = "nCName";

        public ActiveDirectory()
        {
            // Users are recognised by comparing the objectCategory attribute (set below) with this
            // setting's default value of "person".
            NodeTypeUser = new UdcSetting("Attribute value of node type identifying a user", NodeAttributeCategory, ci => CultureInfoExtensions.Localize(ci, () => Localization.QRS.repository_userdirectoryconnectors_ldap_nodetypeuser_setting), false, SettingType.Text, "person", true);
            UserNodeType = "objectCategory";
            UseOptimizedQuery = new UdcSetting("Use optimized query", AdvancedCategory, ci => CultureInfoExtensions.Localize(ci, () => Localization.QRS.repository_userdirectoryconnectors_ldap_useoptimizedquery_setting), false, SettingType.Checkbox, "true", false);
            try
            {
                // Any exception from the probing below is swallowed by the empty catch, so Path
                // keeps whatever value it already had.
                var authTypes = GetAuthenticationTypes();
                Log(LogType.INFO, string.Format("ActiveDirectory: AuthenticationTypes:{0}", authTypes));

                var globalCatalogs = Instantiator.NewNode("GC:", null, null, authTypes).Children;
                if (globalCatalogs.Any())
                {
                    // If there are global catalogs we pick the first one as a dynamic default
                    Path.Value = globalCatalogs[0].Path.Replace(GlobalCatalogName, "LDAP");
                }
            }
            catch (Exception)
            {
            }
        }

        public override string UserDirectoryTypeLocalizedName => Localization.QRS.repository_userdirectoryconnectors_activedirectory_userdirectorytype;

        /// <summary>
        /// Only these seven settings are returned. NodeTypeUser and UseOptimizedQuery, created in
        /// the constructor, are not in the list, so they keep their defaults.
        /// </summary>
        public override IEnumerable<UdcSetting> GetConfiguration()
        {
            return new List<UdcSetting>
            {
                Path, UserName, Password, Filter, SyncTimeoutInSeconds, PageSize,
                AuthenticationType
            };
        }

        internal override LDAPRoot FindRoot()
        {
            try
            {
                // Splits the configured Path into the bind path, the server name, any
                // distinguished-name suffix and the RootDSE path; all later lookups build on these
                // outputs.
                var adPath = LDAPRoot.ExtractCorrectAdPath(
                    Path,
                    Log,
                    out var server,
                    out var adsuffix,
                    out var rootDsePath);

                string netbiosName = null;

                try
                {
                    // If RootDSE has no configurationNamingContext, Value is null and ToString
                    // throws. The catch below logs the path and rethrows.
                    var configurationNamingContext = LDAPRoot.FindEntry(rootDsePath, this).Properties["configurationNamingContext"].Value.ToString();

                    // The secure scheme is kept when the configured path uses ldaps. The server
                    // prefix is only added when one was extracted, so a serverless path binds to
                    // the default domain.
                    var configurationPath =
                        $"{(adPath.StartsWith("ldaps://", StringComparison.InvariantCultureIgnoreCase) ? "LDAPS://" : "LDAP://")}{(string.IsNullOrEmpty(server) ? string.Empty : $"{server}/")}CN=Partitions,{configurationNamingContext}";


                    // An empty suffix means the path named no DN, so the domain DN is taken from
                    // the distinguishedName of the entry the path binds to.
                    if (string.IsNullOrEmpty(adsuffix))
                    {
                        using (var ldapServerNode = LDAPRoot.FindEntry(adPath, this))
                        {
                            try
                            {
                                adsuffix = ldapServerNode.Properties["distinguishedName"][0].ToString();
                            }
                            catch (DirectoryServicesCOMException dse)
                            {
                                Log(LogType.WARN, "Exception while fetching LDAPNode distinguishedName:" + dse.Message);
                                throw new UdcException(() =>
                                    Localization.QRS.repository_userdirectoryconnectors_ldap_ldaproot_error_setting_up_connection);
                            }
                        }
                        Log(LogType.DEBUG, "Finding nCName: " + adsuffix);
                    }

                    try
                    {
                        // Only these two attributes are loaded, and each hit is expected to carry
                        // both; a missing one throws and is turned into a UdcException by the
                        // catch below.
                        var propsToLoad = new[] { NetBiosName, NCName };
                        Log(LogType.DEBUG, "Looking up node: " + configurationPath);
                        using (var configurationNode = LDAPRoot.FindEntry(configurationPath, this))
                        {
                            Log(LogType.DEBUG, "Searching for netbiosname...");
                            //Get netbios name using ldapdisplayname = specifiedDomainName
                            using (var searchForNetBiosName = Instantiator.NewSearcher(configurationNode, "(&(objectGUID=*)(nETBIOSName=*))", propsToLoad, System.DirectoryServices.SearchScope.OneLevel))
                            {
                                // Cuts the suffix back to its first dc= component and lowercases
                                // it. For example, "OU=Sales,DC=corp,DC=example" becomes
                                // "dc=corp,dc=example". With no dc= at all, IndexOf returns -1,
                                // Substring throws, and the catch below reports a setup error.
                                adsuffix = adsuffix.Substring(adsuffix.IndexOf("dc=", StringComparison.InvariantCultureIgnoreCase)).ToLower();
                                foreach (LDAPResult result in searchForNetBiosName.FindAll())
                                {
                                    var foundNetBiosName = result.Properties[NetBiosName][0].ToString().ToLower();
                                    var foundNCName = result.Properties[NCName][0].ToString().ToLower();
                                    Log(LogType.DEBUG, "Search hit: " + result.Path + " with netbiosname " + foundNetBiosName + " and ncname: " + foundNCName);
                                    // The match is an exact comparison of lowercased strings. If
                                    // several partitions match, the last one seen wins, and the
                                    // stored NetBIOS name is lowercase.
                                    if (adsuffix == foundNCName)
                                    {
                                        Log(LogType.DEBUG, "Setting netbiosname " + foundNetBiosName + " as domain qualifier");
                                        netbiosName = foundNetBiosName;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception dse)
                    {
                        Log(LogType.WARN, "Exception while searching for netbiosname: " + dse.Message);
                        throw new UdcException(() => Localization.QRS.repository_userdirectoryconnectors_ldap_ldaproot_error_setting_up_connection);
                    }

                    // Reaching here with no match means no partition's nCName equalled the suffix,
                    // which is reported as a connection setup error.
                    if (netbiosName == null)
                    {
                        Log(LogType.WARN, "No netbiosname found!");
                        throw new UdcException(() => Localization.QRS.repository_userdirectoryconnectors_ldap_ldaproot_error_setting_up_connection);
                    }
                }
                catch (Exception exc)
                {
                    // The AD path is logged here, then the exception is rethrown unchanged so
                    // the outer handler can log the setup failure as an error.
                    Log(LogType.WARN, "Exception while initializing " + adPath + ": " + exc.Message);
                    throw;
                }

                // When no partition matched the domain suffix, an exception was already thrown
                // above, so a root is always returned here with its domain qualifier.
                return netbiosName == null ? null : new LDAPRoot(adPath, netbiosName, this);
            }
            catch (Exception rex)
            {
                // Every failure in root discovery is logged once more at error level and then
                // rethrown unchanged to the caller.
                Log(LogType.ERROR, "Setup of ActiveDirectory UDC not successful: " + rex.Message);
                throw;
            }
        }
    }
}
