/*
 * Parses an LDAP or LDAPS path, opens a directory node for it and keeps the node used as the root
 * for later lookups. The constructor splits the trimmed path with LDAP_PATTERN into a server part
 * (scheme, host, port) and a sub-path, then calls FindEntry. FindEntry checks the credentials,
 * adds the LDAPS port, rewrites the scheme and creates the node through the instantiator on the
 * GenericLDAP object. The static ValidateLdapPath and ExtractCorrectAdPath use the same pattern to
 * check a path and build its RootDSE path. Dispose releases the kept node.
 */
using System;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;
using Repository.UserDirectoryConnectors.LDAP.Wrappers;

namespace Repository.UserDirectoryConnectors.LDAP
{
    public sealed class LDAPRoot : IDisposable
    {
        private const RegexOptions RO = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
        private const string LDAP_PATTERN = @"^\s*((ldap(s)?://)((?:[^:=/\s]*)|(?:\[.*\]))(:[0-9]+)?)(/([^/]*))?\s*$";

        private LDAPNode _entry;

        public LDAPRoot(string path, string userDirectoryName, GenericLDAP ldap)
        {
            if (path == null) throw new ArgumentNullException("path");
            if (userDirectoryName == null) throw new ArgumentNullException("userDirectoryName");
            if (ldap == null) throw new ArgumentNullException("ldap");

            UserDirectoryName = userDirectoryName;

            path = path.Trim();
            WholePath = path;
            UserSubPath = Regex.Replace(path, LDAP_PATTERN, "$7", RO);
            string rootPath = Regex.Replace(path, LDAP_PATTERN, "$1", RO);

            // Trying to connect to root entry.
            // If not possible, getting entry for whole path instead
            LDAPNode nodeAtRoot = FindEntry(rootPath, ldap);
            // The server-level node is preferred when it has children. Otherwise the full path is
            // tried, and if that node has none either, the server-level node is kept anyway. A
            // failing FindEntry throws out of the constructor.
            if (nodeAtRoot.HasChildren())
            {
                _entry = nodeAtRoot;
            }
            else
            {
                ldap.Log(LogType.Debug, "Children not reachable for " + rootPath + "; trying " + WholePath);
                LDAPNode nodeAtPath = FindEntry(WholePath, ldap);
                _entry = nodeAtPath.HasChildren() ? nodeAtPath : nodeAtRoot;
            }
        }

        internal LDAPNode RootEntry => _entry;

        public string UserDirectoryName { get; private set; }
        public string WholePath { get; }
        public string UserSubPath { get; }

        /// <summary>
        /// Calling Dispose twice is harmless, because _entry is set to null after the first call.
        /// </summary>
        public void Dispose()
        {
            UserDirectoryName = null;
            if (_entry != null)
            {
                _entry.Dispose();
                _entry = null;
            }
        }

        /// <summary>
        /// Only trims whitespace; the path itself is not otherwise changed.
        /// </summary>
        internal static string CorrectPath(string ldapPath)
        {
            return ldapPath.Trim();
        }

        internal static LDAPNode FindEntry(string path, GenericLDAP ldap)
        {
            var username = (string) ldap.UserName;
            var password = (string) ldap.Password;
            path = CorrectPath(path);

            try
            {
                // An empty username means anonymous binding, with null credentials passed to
                // NewNode. A username with an empty password is rejected here before any node is
                // created.
                ValidateUserInput(username, password);
                var isAnonymous = string.IsNullOrEmpty(username);
                var isLdaps = path.StartsWith("ldaps://", StringComparison.InvariantCultureIgnoreCase);
                var pathMatch = Regex.Match(path, LDAP_PATTERN, RO);
                if (isLdaps && !pathMatch.Groups[5].Success)
                {
                    path = Regex.Replace(path, LDAP_PATTERN, "$2$4:636$6", RO); // use LDAPS if not hardcoded
                }
                path = Regex.Replace(path, "^(ldap(s)?://)", "LDAP://", RO); // set right protocol prefix
                ldap.Log(LogType.Info, "LDAPRoot: resulting root path: " + path);
                var authenticationTypes = ldap.GetAuthenticationTypes();
                ldap.Log(LogType.Info, $"LDAPRoot: AuthenticationTypes:{authenticationTypes}");
                var entry = ldap.Instantiator.NewNode(path, isAnonymous ? null : username, isAnonymous ? null : password, authenticationTypes);
                // The value is unused; the read happens inside the try, so any exception it throws
                // is logged and turned into UdcException below.
                var check = entry.NativeObject;
                return entry;
            }
            catch (InvalidUserInputException exception)
            {
                ldap.Log(LogType.Error, "User input validation: " + exception.Message);
                throw;
            }
            catch (Exception ex)
            {
                ldap.Log(LogType.Error, "Fetching directoryentry " + path + " failed: " + ex.Message);
                throw new UdcException(() => QRS.repository_userdirectoryconnectors_ldap_ldaproot_error_setting_up_connection);
            }
        }

        private static void ValidateUserInput(string username, string password)
        {
            if (!String.IsNullOrEmpty(username) && String.IsNullOrEmpty(password))
            {
                 throw new InvalidUserInputException(() => QRS.repository_userdirectoryconnectors_ldap_ldaproot_blank_password_is_not_allowed);
            }
        }
        
        /// <summary>
        /// Returns the match groups described at LDAP_PATTERN. A non-matching path is logged with
        /// the pattern and raises InvalidLdapPathException.
        /// </summary>
        public static GroupCollection ValidateLdapPath(string path, Action<LogType, string> log)
        {
            Match cleanMatch = Regex.Match(path, LDAP_PATTERN, RO);
            if (!cleanMatch.Success)
            {
                log.Invoke(LogType.Error,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        QRS.repository_userdirectoryconnectors_ldap_bad_path_error, 
                        path, LDAP_PATTERN));
                throw new InvalidLdapPathException(new UdcLocalizedResource(
                    () => QRS.repository_userdirectoryconnectors_ldap_invalid_ldap_path, path));
            }
            return cleanMatch.Groups;
        }

        public static string ExtractCorrectAdPath(string path, Action<LogType, string> log, out string servername, out string ncname, out string rootdse)
        {
            path = CorrectPath(path);
            GroupCollection grps = ValidateLdapPath(path, log);

            servername = grps[4].Value;
            ncname = grps[7].Value;
            
            if (!string.IsNullOrEmpty(ncname)) log.Invoke(LogType.Debug, "nCName: " + ncname);
            
            rootdse = grps[2].Value.ToUpperInvariant() + servername + grps[5].Value + (String.IsNullOrEmpty(servername) ? "" : "/") + "RootDSE";
            log.Invoke(LogType.Debug, "Looking up RootDSE: " + rootdse);
            return path;
        }
    }
}
