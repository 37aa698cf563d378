/*
 * Holds the fixed English texts of the LDAP-based user directory connectors: the names of the
 * directory types, the names of the setting categories, a description of each setting, and the
 * error messages. Each property is expression-bodied, so every read returns the same literal and
 * nothing is computed or cached. The generic LDAP, ApacheDS and Active Directory connectors share
 * one group of keys with the ldap_ infix. The advanced LDAP connector has its own group with the
 * advancedldap_ infix. Several texts appear word for word in both groups.
 */
namespace Repository.Localization
{
    /// <summary>
    /// The connectors' messages and setting descriptions (English). Callers read them through
    /// <c>CultureInfo.Localize(() =&gt; QRS.X)</c>; the ones with {0}/{1} are format strings.
    /// </summary>
    public static class QRS
    {
        // Directory types
        public static string repository_userdirectoryconnectors_generic_ldap_userdirectorytype => "Generic LDAP";
        /// <summary>
        /// A directory type name has no placeholders, so it needs no format arguments.
        /// </summary>
        public static string repository_userdirectoryconnectors_apache_ds_userdirectorytype => "ApacheDS";
        public static string repository_userdirectoryconnectors_activedirectory_userdirectorytype => "Active Directory";

        // Setting categories
        public static string repository_userdirectoryconnectors_conn_category => "Connection";
        /// <summary>
        /// Category names have no placeholders; the connection category key lacks the ldap_ infix
        /// that the other two category keys carry.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_adv_category => "Advanced";
        public static string repository_userdirectoryconnectors_ldap_nodeattr_category => "Directory entry attributes";

        // GenericLDAP, ApacheDs and ActiveDirectory settings
        public static string repository_userdirectoryconnectors_ldap_udname_setting => "The name of the user directory, used to tell its users apart from those of other directories.";
        public static string repository_userdirectoryconnectors_ldap_path_setting => "The URI of the directory: ldap://host[:port]/base DN, or ldaps:// for LDAP over SSL.";
        /// <summary>
        /// An empty user name means an anonymous bind; when a user name is given but no password,
        /// the blank-password error below applies.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_username_setting => "The user to bind as; leave empty for an anonymous bind.";
        public static string repository_userdirectoryconnectors_ldap_password_setting => "The password of the user to bind as.";
        public static string repository_userdirectoryconnectors_ldap_filter_setting => "An LDAP filter that users must also match.";
        /// <summary>
        /// The value is in seconds, so 30 lets a search run for half a minute.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_synctimeout_setting => "The time in seconds a search of the directory may take.";
        /// <summary>
        /// An empty value turns paging off; a number such as 500 fetches entries 500 at a time.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_pagesize_setting => "The number of entries fetched per page of a search; leave empty to fetch without paging.";
        /// <summary>
        /// The type attribute and the two marker values below work together: an entry whose type
        /// attribute equals the user value counts as a user, and one that equals the group value
        /// counts as a group.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_attrnodetype_setting => "The attribute that holds the type of an entry.";
        public static string repository_userdirectoryconnectors_ldap_nodetypeuser_setting => "The value of the type attribute that marks an entry as a user.";
        public static string repository_userdirectoryconnectors_ldap_nodetypegroup_setting => "The value of the type attribute that marks an entry as a group.";
        public static string repository_userdirectoryconnectors_ldap_attraccount_setting => "The attribute that holds the account name of a user.";
        public static string repository_userdirectoryconnectors_ldap_attremail_setting => "The attribute that holds the email address of a user.";
        public static string repository_userdirectoryconnectors_ldap_attrfullname_setting => "The attribute that holds the display name of a user or group.";
        /// <summary>
        /// memberof is read on the member's entry and member on the group's entry; both describe
        /// the same link from opposite ends.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_attrmemberof_setting => "The attribute that lists the groups an entry is a member of.";
        public static string repository_userdirectoryconnectors_ldap_attrmember_setting => "The attribute that lists the members of a group.";
        public static string repository_userdirectoryconnectors_ldap_useoptimizedquery_setting => "Fetch the users first and then only the groups they belong to, instead of all users and groups in one search.";
        /// <summary>
        /// Names are comma-separated, and an empty value falls back to FastBind; a name that is not
        /// a known type is what the invalid-authenticationtype error below reports.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_AuthType_setting => "Comma-separated authentication types of the bind (e.g. Secure, SecureSocketsLayer); empty means FastBind.";

        // GenericLDAP, ApacheDs and ActiveDirectory errors
        public static string repository_userdirectoryconnectors_ldap_bad_path_error => "The LDAP path '{0}' does not match the pattern {1}.";
        /// <summary>
        /// Takes one argument, the path as {0}, whereas the bad-path error above takes two: the
        /// path as {0} and the expected pattern as {1}.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_invalid_ldap_path => "The LDAP path '{0}' is not valid.";
        /// <summary>
        /// Has no placeholder, so the message names no path; it points to the path, user name and
        /// password as the settings to check.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_ldaproot_error_setting_up_connection => "The connection to the directory could not be set up. Check the path, user name and password.";
        /// <summary>
        /// Per its text, it applies only when a user name is set and the password is empty.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_ldaproot_blank_password_is_not_allowed => "A user name was given without a password; a blank password is not allowed.";
        public static string repository_userdirectoryconnectors_ldap_genericldap_ldap_root_is_null => "The user directory is not set up: no connection to the directory root.";
        /// <summary>
        /// {0} takes the name of the user directory.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_genericldap_user_attribute_is_empty => "The attribute value identifying a user is empty in user directory '{0}'.";
        /// <summary>
        /// Has no placeholder, so the message does not say which of the comma-separated types is
        /// unknown.
        /// </summary>
        public static string repository_userdirectoryconnectors_ldap_genericldap_invalid_authenticationtype => "The auth type setting holds an unknown authentication type.";

        // AdvancedLDAP settings
        public static string repository_userdirectoryconnectors_advancedldap_udname_setting => "The name of the user directory, used to tell its users apart from those of other directories.";
        /// <summary>
        /// Unlike the ldap_ path setting, the advanced connector takes only the host and port here,
        /// as host:port; the base DN comes separately from the basedn setting below.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_host_setting => "The host of the directory, as host:port.";
        public static string repository_userdirectoryconnectors_advancedldap_username_setting => "The user to bind as (a DN, or DOMAIN\\user); leave empty for an anonymous bind.";
        public static string repository_userdirectoryconnectors_advancedldap_password_setting => "The password of the user to bind as.";
        /// <summary>
        /// Also in seconds, but this timeout covers waiting for the directory, not a search as in
        /// the ldap_ synctimeout setting.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_timeout_setting => "The time in seconds to wait for the directory.";
        public static string repository_userdirectoryconnectors_advancedldap_basedn_setting => "The DN of the entry under which users and groups are searched.";
        /// <summary>
        /// Here an empty value means the server's own limit, whereas in the ldap_ pagesize setting
        /// an empty value means no paging.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_pagesize_setting => "The most entries a search returns; leave empty for the server's limit.";
        public static string repository_userdirectoryconnectors_advancedldap_useoptimizedquery_setting => "Fetch the users first and then only the groups they belong to, instead of all users and groups in one search.";
        /// <summary>
        /// Takes a single type, not a list, chosen from nine lower-case names; compare the
        /// comma-separated list in the ldap_ AuthType setting.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_authtype_setting => "The authentication type of the bind: anonymous, basic, dpa, external, kerberos, msn, negotiate, ntlm or sicily.";
        /// <summary>
        /// An unrecognised name in this list is what the flag_attribute_is_invalid error at the end
        /// reports.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_flags_setting => "Comma-separated connection flags: no_fqdn, connectionless, allprops, ssl, tcpkeepalive, autoreconnect, rootdsecache, sealing, signing, certdebug, nocertverify, noclientcert.";
        public static string repository_userdirectoryconnectors_advancedldap_locatorflags_setting => "Comma-separated locator flags used to find a domain controller.";
        public static string repository_userdirectoryconnectors_advancedldap_searchldapfilter_setting => "An LDAP filter that users must also match.";
        public static string repository_userdirectoryconnectors_advancedldap_protocolversion_setting => "The LDAP protocol version.";
        /// <summary>
        /// Four method names are allowed; an unknown one is reported by the
        /// sasl_attribute_is_invalid error.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_saslmethod_setting => "The SASL method of the bind: gssapi, external, gss-spnego or digest-md5.";
        /// <summary>
        /// Its text ties the certificate to SSL, which the ssl flag above turns on.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_certificatepath_setting => "The path of a client certificate file to present over SSL.";
        /// <summary>
        /// The type, useridentifier and groupidentifier settings have the same texts as
        /// attrnodetype, nodetypeuser and nodetypegroup in the ldap_ group.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_type_setting => "The attribute that holds the type of an entry.";
        public static string repository_userdirectoryconnectors_advancedldap_useridentifier_setting => "The value of the type attribute that marks an entry as a user.";
        public static string repository_userdirectoryconnectors_advancedldap_groupidentifier_setting => "The value of the type attribute that marks an entry as a group.";
        public static string repository_userdirectoryconnectors_advancedldap_attraccount_setting => "The attribute that holds the account name of a user.";
        public static string repository_userdirectoryconnectors_advancedldap_attremail_setting => "The attribute that holds the email address of a user.";
        public static string repository_userdirectoryconnectors_advancedldap_attrfullname_setting => "The attribute that holds the display name of a user or group.";
        public static string repository_userdirectoryconnectors_advancedldap_attrmemberof_setting => "The attribute that lists the groups an entry is a member of.";
        /// <summary>
        /// Despite its key, this text describes the member attribute, with the same wording as the
        /// ldap_ attrmember setting.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_directoryentry_setting => "The attribute that lists the members of a group.";
        /// <summary>
        /// The ldap_ group has no counterpart to this setting; attribute names are comma-separated.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_customattributes_setting => "Comma-separated names of further attributes to sync.";

        // AdvancedLDAP errors
        public static string repository_userdirectoryconnectors_advancedldap_flag_attribute_is_invalid => "The flags setting of user directory '{0}' holds an unknown flag.";
        /// <summary>
        /// Same form as the flags error: {0} is the directory name, and the bad method is not
        /// named.
        /// </summary>
        public static string repository_userdirectoryconnectors_advancedldap_sasl_attribute_is_invalid => "The SASL method setting of user directory '{0}' holds an unknown method.";
    }
}
