/*
 * Synchronizes users and groups from an LDAP directory into UdcEntity objects, driven by a
 * dictionary of named settings built in the constructor. SyncUsers picks a filter builder from the
 * useOptimizedQuery setting. The generic query fetches users and all groups in one request. The
 * optimized query fetches users first, then keeps asking for groups whose member attribute matches
 * the set returned by the previous fetch. Every fetch opens its own connection from the searcher
 * that Instantiator.Init builds, and appends converted entries to one shared result list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using System.Linq;
using System.Text.RegularExpressions;
using Repository.UserDirectoryConnectors.LDAP.Support;
using Repository.UserDirectoryConnectors.LDAP.Wrappers;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;

namespace Repository.UserDirectoryConnectors.LDAP
{
    public class AdvancedLDAP : IUserDirectoryConnector
    {
        /// <summary>
        /// Limit on entities from the first fetch for per-value group resolution; above it (e.g. 51
        /// entities), SyncUsers sends one query for all groups instead of one member clause per
        /// value.
        /// </summary>
        private const int CRITICAL_NUMBER_OF_USERS_THRESHOLD = 50;
        /// <summary>
        /// Keyed by short ids such as "host" or "userId" that every indexer lookup here uses, so a
        /// missing key throws KeyNotFoundException; the same dictionary is handed to
        /// Instantiator.Init and ConvertToUdcEntities.
        /// </summary>
        private readonly Dictionary<string, UdcSetting> _settings;
        /// <summary>
        /// Null until Setup is called; Log checks for that and then writes nothing.
        /// </summary>
        private Logger _logger;

        /// <summary>
        /// Attribute name on the left of every node-type clause, e.g. "objectClass" in
        /// "(objectClass=inetOrgPerson)".
        /// </summary>
        internal string UserNodeType { get; set; }

        /// <summary>
        /// GetUdc fills in short type, non-secret, empty default and optional for arguments not
        /// given, so only name, host and useOptimizedQuery are required, and only password is
        /// secret.
        /// </summary>
        public AdvancedLDAP()
        {
            Instantiator = new AdvancedLdapInstantiator();
            _settings = new Dictionary<string, UdcSetting>
            {
                { "name",
                   GetUdc("User directory name", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_udname_setting), optional: false)
                   },
                { "host",
                   GetUdc("Host", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_host_setting), defaultValue: "company.com:port", optional: false)
                },
                { "username", GetUdc("User name", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_username_setting))},
                { "password", GetUdc("Password", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_password_setting), true)},
                { "timeout", GetUdc("Connection timeout in seconds", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_timeout_setting),  type : SettingType.NumberType, defaultValue : "500") },
                { "baseDn", GetUdc("Base DN", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_basedn_setting), defaultValue: "cn=builtin,dc=company,dc=com")},
                { "pageSize",
                   GetUdc("Page size", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_pagesize_setting), type: SettingType.NumberType)
                },
                { "useOptimizedQuery",
                   GetUdc("Use optimized query", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_useoptimizedquery_setting), type: SettingType.CheckBoxType, defaultValue: "false", optional: false)
                },
                { "syncTimeout",
                   GetUdc("Synchronization timeout in seconds", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_timeout_setting), type: SettingType.NumberType, defaultValue: "400")
                },
                { "authType",
                   GetUdc("Auth type", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_authtype_setting))
                },
                { "flags",
                   GetUdc("Flags", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_flags_setting))
                },
                { "lcFlags",
                   GetUdc("Locator Flags", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_locatorflags_setting))
                },
                { "filter",
                   GetUdc("LDAP Filter", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_searchldapfilter_setting),  type : SettingType.MultilineType, defaultValue : "")
                },
                { "protocol",
                   GetUdc("Protocol Version", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_protocolversion_setting),  type : SettingType.NumberType, defaultValue : "3")
                },
                { "sasl",
                   GetUdc("Sasl Method", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_saslmethod_setting))
                },
                { "certPath",
                   GetUdc("Certificate path", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_certificatepath_setting),  defaultValue : "")
                },
                {
                    "node",
                    GetUdc("Attribute name of node type", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_type_setting), defaultValue: "objectClass")
                },
                {
                    "userId",
                    GetUdc("Attribute value of node type identifying a user", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_useridentifier_setting), defaultValue: "inetOrgPerson")
                },
                {
                    "groupId",
                    GetUdc("Attribute value of node type identifying a group", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_groupidentifier_setting), defaultValue: "group")
                },
                {
                    "account",
                    GetUdc("Attribute name of account", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_attraccount_setting), defaultValue: "sAMAccountName")
                },
                {
                    "email",
                    GetUdc("Attribute name of email", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_attremail_setting), defaultValue: "mail")
                },
                {
                    "displayName",
                    GetUdc("Attribute name of display name", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_attrfullname_setting), defaultValue: "name")
                },
                {
                    "memberOf",
                    GetUdc("Attribute name of group membership", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_attrmemberof_setting), defaultValue: "memberOf")
                },
                {
                    "member",
                    GetUdc("Attribute name of members of node", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_directoryentry_setting), defaultValue: "member")
                },
                {
                    "customAttributes",
                    GetUdc("Custom Attributes", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_customattributes_setting))
                },
            };
            // The node attribute name is read at construction and read again at the start of
            // each sync, so later changes to the "node" setting affect the generated queries.
            UserNodeType = _settings["node"];
            Log(LogType.InfoLog, "AdvancedLDAP: Settings initiated");
        }

        /// <summary>
        /// Callers holding an AdvancedLDAP reference get this empty string; callers going through
        /// IUserDirectoryConnector get the explicit implementation further down.
        /// </summary>
        public string UserDirectoryTypeLocalizedName => "";

        internal static Func<CultureInfo, string> ConnectionCategory => cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_conn_category);

        internal static Func<CultureInfo, string> AdvancedCategory => cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_adv_category);

        internal static Func<CultureInfo, string> AttributesCategory => cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_nodeattr_category);

        public bool IsOperational => true;

        /// <summary>
        /// Reads the current value on each call, so it reflects edits to the "name" setting and
        /// throws once Dispose has cleared the dictionary.
        /// </summary>
        public string UserDirectoryName => _settings["name"].Value;

        /// <summary>
        /// A null or empty usersToFilterOn adds no account clause, so the query is limited only by
        /// node type and the LDAP filter.
        /// </summary>
        public IList<UdcEntity> SyncUsers(params string[] usersToFilterOn)
        {
            try
            {
                Log(LogType.InfoLog, "AdvancedLDAP:SyncUsers start : " + _settings["host"].Value);
                UserNodeType = _settings["node"];
                // bool.Parse accepts only "true" or "false" (case-insensitive, surrounding
                // whitespace allowed) and throws FormatException otherwise; the default is
                // "false".
                bool optimizedMode = bool.Parse(_settings["useOptimizedQuery"].Value);
                string query = optimizedMode ? GenerateUserQuery(usersToFilterOn) : GenerateGenericQuery(usersToFilterOn);
                var udcEntities = new List<UdcEntity>();

                // One searcher serves the whole sync, while FetchEntitiesFromLdap opens and
                // disposes a fresh connection from it for each query.
                var ldapSearcher = Instantiator.Init(_settings, _logger);
                Log(LogType.InfoLog, "AdvancedLDAP:Instantiator::Init done:: " + _settings["host"].Value);
                // udcEntities is filled in place; the returned set supplies the member values for
                // the next group query.
                var entities = FetchEntitiesFromLdap(ldapSearcher, query, udcEntities);

                // Decided once from the first fetch, so later group rounds never switch modes.
                var fetchAllGroups = udcEntities.Count > CRITICAL_NUMBER_OF_USERS_THRESHOLD;
                // Generic mode already fetched groups in its first query, so only optimized mode
                // loops. Each round asks for groups whose member attribute equals any value from
                // the previous round, until a round returns an empty set. The Any() check also
                // keeps GenerateGroupQuery from ever receiving an empty set.
                while (optimizedMode && entities.Any())
                {
                    query = GenerateGroupQuery(entities, fetchAllGroups);
                    entities = FetchEntitiesFromLdap(ldapSearcher, query, udcEntities);

                    // With fetchAllGroups the single query already returned every group, so one
                    // round is enough.
                    if (fetchAllGroups)
                    {
                        break;
                    }
                }

                return udcEntities;
            }
            catch (Exception ex)
            {
                // The error is logged at info level; the bare throw rethrows the original
                // exception with its stack trace intact.
                Log(LogType.InfoLog, "AdvancedLDAP: Error: " + ex.Message + " @ " + ex.StackTrace);
                throw;
            }
        }

        public IEnumerable<UdcSetting> GetConfiguration()
        {
            // Returns the dictionary's live Values view rather than a copy.
            return _settings.Values;
        }
        public bool Setup(Logger logger)
        {
            _logger = logger;
            return true;
        }

        public void Dispose()
        {
            // Afterwards every settings lookup here, including UserDirectoryName and SyncUsers,
            // throws KeyNotFoundException.
            _settings.Clear();
        }

        string IUserDirectoryConnector.UserDirectoryTypeLocalizedName => "Advanced LDAP";

        protected internal virtual AdvancedLdapInstantiator Instantiator { get; }

        internal void Log(LogType type, string msg)
        {
            _logger?.Invoke(type, msg);
        }

        private UdcSetting GetUdc(string idName, Func<CultureInfo, string> localizeCategory, Func<CultureInfo, string> localizeName, bool secret = false, SettingType type = SettingType.ShortType, string defaultValue = "", bool optional = true) =>
             new UdcSetting(idName, localizeCategory, localizeName, secret, type, defaultValue, optional);


        /// <summary>
        /// Sends one query over its own connection, appends converted entries to udcEntities and
        /// returns the set from ConvertToUdcEntities; a null response yields an empty set, which
        /// ends the group loop in SyncUsers.
        /// </summary>
        private HashSet<string> FetchEntitiesFromLdap(AdvancedLdapSearcher ldapSearcher, string query, List<UdcEntity> udcEntities)
        {
            var entities = new HashSet<string>();

            Log(LogType.InfoLog, "AdvancedLDAP:NewConnection establishing:: " + _settings["host"].Value);
            using (Connection con = ldapSearcher.CreateAdvancedLadpConnection())
            {
                Log(LogType.InfoLog, "AdvancedLDAP:performing SendRequest:: " + _settings["host"].Value);
                AdvancedLdapResponse response = con.SendRequest(query);
                if (response == null)
                {
                    Log(LogType.InfoLog, "AdvancedLDAP: No response !");
                    return entities;
                }
                Log(LogType.InfoLog, "AdvancedLDAP: Request result code: " + response.ResultCode + ", Entries:" + response.Count);
                entities = response.ConvertToUdcEntities(udcEntities, _settings);
                Log(LogType.InfoLog, "AdvancedLDAP: Finished returning " + udcEntities.Count + " entities");
            }
            return entities;
        }

        /// <summary>
        /// Builds the users-only filter for optimized mode. With node attribute N, user value P and
        /// account attribute A, users a and b plus filter dept=x give
        /// (&amp;(N=P)(|(A=a)(A=b))(dept=x)); with no users and no filter the result is just (N=P).
        /// </summary>
        private string GenerateUserQuery(string[] toFilterOn)
        {
            // A blank user value stops the sync with a localized UdcException before any
            // connection is opened.
            if (String.IsNullOrWhiteSpace(_settings["userId"].Value))
            {
                throw new UdcException(new UdcLocalizedResource(() => QRS.repository_userdirectoryconnectors_ldap_genericldap_user_attribute_is_empty, UserDirectoryName));
            }

            var query = "(" + UserNodeType + "=" + _settings["userId"].Value + ")";

            var filterOnUsers = toFilterOn != null && toFilterOn.Length > 0;

            if (filterOnUsers)
            {
                // One account stays a bare clause, since it is ANDed later; two or more are
                // wrapped in (| ... ) so any of them matches.
                if (toFilterOn.Length > 1)
                {
                    query = query + "(|";
                }

                // A null id produces an empty value, e.g. (A=); other ids pass through
                // FilterSupport.EscapeFilter before being embedded.
                query = toFilterOn.Aggregate(query, (current, userId) => current + "(" + _settings["account"] + "=" + (userId == null ? "" : FilterSupport.EscapeFilter(userId)) + ")");

                if (toFilterOn.Length > 1)
                {
                    query = query + ")";
                }
            }

            string filter = UnwrappedFilter();
            bool filterIsEmpty = String.IsNullOrWhiteSpace(filter);

            // The outer (& ... ) is added whenever a clause follows the node-type clause; with
            // neither users nor filter the node-type clause stands alone.
            return (filterIsEmpty && !filterOnUsers) ? query : "(&" + query + (filterIsEmpty ? "" : $"({filter})") + ")";
        }

        /// <summary>
        /// Builds the filter for one optimized group round: values d1 and d2 give
        /// (&amp;(N=G)(|(M=d1)(M=d2))), and fetchAllGroups gives just (N=G). An empty groupDns
        /// would leave an empty (|) clause.
        /// </summary>
        private string GenerateGroupQuery(IEnumerable<string> groupDns, bool fetchAllGroups)
        {
            // A blank group value only logs a warning; the query is still built and sent.
            if (string.IsNullOrWhiteSpace(_settings["groupId"]))
            {
                Log(LogType.WarnLog, "Group type is empty; not doing group resolution for " + UserDirectoryName);
            }

            return fetchAllGroups
                ? "(" + UserNodeType + "=" + _settings["groupId"] + ")"
                : groupDns.Aggregate("(&(" + UserNodeType + "=" + _settings["groupId"] + ")(|", (current, nodeMemberDn) => current + "(" + _settings["member"] + "=" + FilterSupport.EscapeFilter(nodeMemberDn) + ")") + "))";
        }

        /// <summary>
        /// The LDAP filter with one outer pair of parentheses stripped, so the queries wrap it
        /// uniformly. Example: "(dept=x)" becomes "dept=x" and is wrapped again as "(dept=x)".
        /// </summary>
        private string UnwrappedFilter()
        {
            string filter = _settings["filter"];
            // A filter of just "(" passes both checks and makes Substring throw
            // ArgumentOutOfRangeException. Text like "(a=1)(b=2)" becomes "a=1)(b=2", which the
            // callers' rewrap turns back into the original two clauses.
            if (filter.StartsWith("(") && filter.EndsWith(")"))
            {
                filter = filter.Substring(1, filter.Length - 2);
            }
            return filter;
        }

        /// <summary>
        /// Builds the single filter used when optimized mode is off, matching filtered users or all
        /// groups at once. With group value G and filter dept=x and no users it gives
        /// (|(&amp;(N=P)(dept=x))(N=G)); with a blank group value and no filter it is just (N=P).
        /// </summary>
        private string GenerateGenericQuery(string[] usersToFilterOn)
        {
            string groupClause;
            // A blank group value drops groups from the result rather than failing the sync.
            if (string.IsNullOrWhiteSpace(_settings["groupId"]))
            {
                groupClause = "";
                Log(LogType.WarnLog, "Group type is empty; not doing group resolution for " + UserDirectoryName);
            }
            else
            {
                groupClause = "(" + UserNodeType + "=" + _settings["groupId"] + ")";
            }

            if (string.IsNullOrWhiteSpace(_settings["userId"]))
            {
                throw new UdcException(new UdcLocalizedResource(() => QRS.repository_userdirectoryconnectors_ldap_genericldap_user_attribute_is_empty, UserDirectoryName));
            }

            var userIdClause = "(" + UserNodeType + "=" + _settings["userId"] + ")";
            var filterOnUsers = usersToFilterOn != null && usersToFilterOn.Length > 0;

            if (filterOnUsers)
            {
                if (usersToFilterOn.Length > 1)
                {
                    userIdClause = userIdClause + "(|";
                }

                userIdClause = usersToFilterOn.Aggregate(userIdClause, (current, userId) => current + "(" + _settings["account"] + "=" + (userId == null ? "" : FilterSupport.EscapeFilter(userId)) + ")");

                if (usersToFilterOn.Length > 1)
                {
                    userIdClause = userIdClause + ")";
                }
            }

            string query;
            string filter = UnwrappedFilter();
            var filterIsEmpty = String.IsNullOrWhiteSpace(filter);

            // Without users or filter the user and group clauses sit side by side, and the (| ...
            // ) below joins them when a group clause exists.
            if (filterIsEmpty && !filterOnUsers)
            {
                query = userIdClause + groupClause;
            }
            else
            {
                var mainQuery = filterIsEmpty ? "" : "(" + filter + ")";
                // The group clause sits outside the (& ... ), so the LDAP filter and account
                // clauses narrow users only, never groups.
                query = "(&" + userIdClause + mainQuery + ")" + groupClause;
            }

            if (!String.IsNullOrEmpty(groupClause))
            {
                return "(|" + query + ")";
            }

            return query;
        }
    }
}
