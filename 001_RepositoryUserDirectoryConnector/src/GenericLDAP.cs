/*
 * Synchronizes users and groups from an LDAP directory into UdcEntity records, driven by
 * configurable settings for the connection, attribute names and query behavior. Setup stores the
 * logger and builds an LDAPRoot from the Path and directory name settings, and SyncUsers throws
 * until that has happened. SyncUsers builds an LDAP filter string from the settings, runs it
 * through a searcher made by the Instantiator, and turns each result into an entity keyed by the
 * part of its path after the last unescaped slash. By default one query fetches the matching users
 * together with every group. With the optimized setting, users come first and groups are then
 * found round by round through their member attribute, until a round brings no new entity. Dispose
 * releases the root.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.UserDirectoryConnectors.LDAP.Support;
using Repository.UserDirectoryConnectors.LDAP.Wrappers;
using Repository.Localization;

namespace Repository.UserDirectoryConnectors.LDAP
{
    public class GenericLDAP : IUserDirectoryConnector
    {
        /// <summary>
        /// If the first query of an optimized sync yields more than this many entities, nested
        /// group lookup by member is replaced with one query that fetches every group.
        /// </summary>
        private const int CRITICAL_NUMBER_OF_USERS_THRESHOLD = 50;

        /// <summary>
        /// Shared empty sequence that GetProps copies into a fresh empty list whenever an attribute
        /// is absent.
        /// </summary>
        private readonly static IEnumerable<string> _mt = Enumerable.Empty<string>();
        /// <summary>
        /// Set by Setup through FindRoot and null before that; SyncUsers throws while it is null,
        /// and UserDirectoryName and IsOperational read through it.
        /// </summary>
        private LDAPRoot _ldapRoot;

        private Logger _logger;
        /// <summary>
        /// Messages are dropped while no logger has been given to Setup.
        /// </summary>
        internal void Log(LogType type, string msg) { _logger?.Invoke(type, msg); }

        /// <summary>
        /// Settings built in the constructor; each converts to its string value where the queries
        /// concatenate or test it, so an attribute name such as NodeType is read at query time
        /// rather than fixed here.
        /// </summary>
        internal UdcSetting Filter { get; set; }
        internal UdcSetting NodeAccountName { get; set; }
        internal UdcSetting NodeEmail { get; set; }
        internal UdcSetting NodeFullName { get; set; }
        internal UdcSetting NodeMember { get; set; }
        internal UdcSetting NodeMemberOf { get; set; }
        internal UdcSetting NodeType { get; set; }
        internal string UserNodeType { get; set; }
        internal UdcSetting NodeTypeGroup { get; set; }
        internal UdcSetting NodeTypeUser { get; set; }
        internal UdcSetting Password { get; set; }
        internal UdcSetting Path { get; set; }
        internal UdcSetting SyncTimeoutInSeconds { get; set; }
        internal UdcSetting PageSize { get; set; }
        internal UdcSetting UserDirectoryNameSetting { get; set; }
        internal UdcSetting UserName { get; set; }
        internal UdcSetting UseOptimizedQuery { get; set; }
        internal UdcSetting AuthenticationType { get; set; }

        /// <summary>
        /// Each category is a function so its label can be localized per culture on demand.
        /// </summary>
        internal static Func<CultureInfo, string> ConnectionCategory { get { return (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_conn_category); } }
        internal static Func<CultureInfo, string> AdvancedCategory { get { return (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_adv_category); } }
        internal static Func<CultureInfo, string> NodeAttributeCategory { get { return (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_nodeattr_category); } }

        public GenericLDAP()
        {
            // The searcher factory; SearchForEntities creates every directory search through it.
            Instantiator = new LDAPInstantiator();

            // Optional extra filter; UnwrappedConnectorFilter strips one pair of outer parentheses
            // before the queries AND it with the user term.
            Filter = new UdcSetting(
                "LDAP Filter",
                AdvancedCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_filter_setting),
                false,
                SettingType.StringMultiline,
                "",
                true
                );
            NodeAccountName = new UdcSetting(
                "Attribute name of account",
                NodeAttributeCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attraccount_setting),
                false,
                SettingType.StringSingleline,
                "sAMAccountName",
                true
                );
            NodeEmail = new UdcSetting(
                "Attribute name of email",
                NodeAttributeCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attremail_setting),
                false,
                SettingType.StringSingleline,
                "mail",
                true
                );
            NodeFullName = new UdcSetting(
                "Attribute name of display name",
                NodeAttributeCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attrfullname_setting),
                false,
                SettingType.StringSingleline,
                "name",
                true
                );
            NodeMember = new UdcSetting(
                "Attribute name of members of node",
                NodeAttributeCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attrmember_setting),
                false,
                SettingType.StringSingleline,
                "member",
                true
                );
            NodeMemberOf = new UdcSetting(
                "Attribute name of group membership",
                NodeAttributeCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attrmemberof_setting),
                false,
                SettingType.StringSingleline,
                "memberOf",
                true
                );
            NodeType = new UdcSetting(
                "Attribute name of node type",
                NodeAttributeCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attrnodetype_setting),
                false,
                SettingType.StringSingleline,
                "objectClass",
                true
                );
            // UserNodeType is set only where a connector fixes the user part's attribute
            // (ActiveDirectory); otherwise the queries read NodeType's current value.
            NodeTypeGroup = new UdcSetting(
                "Attribute value of node type identifying a group",
                NodeAttributeCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_nodetypegroup_setting),
                false,
                SettingType.StringSingleline,
                "group",
                true
                );
            NodeTypeUser = new UdcSetting(
                "Attribute value of node type identifying a user",
                NodeAttributeCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_nodetypeuser_setting),
                false,
                SettingType.StringSingleline,
                "inetOrgPerson",
                true
                );
            // Password is the only setting built with true as its fourth argument.
            Password = new UdcSetting(
                "Password",
                ConnectionCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_password_setting),
                true,
                SettingType.StringSingleline,
                "",
                true
                );
            Path = new UdcSetting(
                "Path",
                ConnectionCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_path_setting),
                false,
                SettingType.StringSingleline,
                "ldap://company.domain.com",
                false
                );
            // Parsed with int.Parse for every search, so a non-numeric value throws from
            // SearchForEntities.
            SyncTimeoutInSeconds = new UdcSetting(
                "Synchronization timeout in seconds",
                AdvancedCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_synctimeout_setting),
                false,
                SettingType.IntegerInterval,
                "240",
                true
                );
            // Parsed with int.Parse when not blank; when blank, the searcher keeps its default
            // page size.
            PageSize = new UdcSetting(
                "Page size",
                AdvancedCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_pagesize_setting),
                false,
                SettingType.IntegerInterval,
                "2000",
                true
                );
            UserDirectoryNameSetting = new UdcSetting(
                "User directory name",
                ConnectionCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_udname_setting),
                false,
                SettingType.StringSingleline,
                "",
                false
                );
            UserName = new UdcSetting(
                "User name",
                ConnectionCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_username_setting),
                false,
                SettingType.StringSingleline,
                "",
                true
                );
            // Read with bool.Parse in SyncUsers, so only "true" or "false", in any letter case, is
            // accepted.
            UseOptimizedQuery = new UdcSetting(
                "Use optimized query",
                AdvancedCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_useoptimizedquery_setting),
                false,
                SettingType.Bool,
                "false",
                false
                );
            // Comma-separated flag names read by GetAuthenticationTypes; empty selects FastBind.
            AuthenticationType = new UdcSetting(
                "Auth type",
                AdvancedCategory,
                (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_AuthType_setting),
                false,
                SettingType.StringSingleline,
                "",
                true
                );
        }

        protected internal virtual LDAPInstantiator Instantiator { get; }

        /// <summary>
        /// True only after Setup has produced a root whose directory name is non-empty.
        /// </summary>
        public bool IsOperational { get { return !string.IsNullOrEmpty(UserDirectoryName); } }

        public string UserDirectoryName
        {
            get { return _ldapRoot?.UserDirectoryName; }
        }

        public virtual string UserDirectoryTypeLocalizedName
        {
            get { return QRS.repository_userdirectoryconnectors_generic_ldap_userdirectorytype; }
        }

        /// <summary>
        /// An empty or null argument means every user that the node type and connector filter
        /// admit; otherwise users are limited to those account names. Entities are collected by
        /// ExternalId, so a later result with the same id is dropped.
        /// </summary>
        public IList<UdcEntity> SyncUsers(params string[] usersToFilterOn)
        {
            if (_ldapRoot == null)
            {
                Log(LogType.Error, QRS.repository_userdirectoryconnectors_ldap_genericldap_ldap_root_is_null);
                throw new UdcException(() => QRS.repository_userdirectoryconnectors_ldap_genericldap_ldap_root_is_null);
            }
            // bool.Parse throws a FormatException for any value other than "true" or "false".
            bool useOptimizedQuery = bool.Parse(UseOptimizedQuery.Value);
            string query = (useOptimizedQuery ? GenerateUserQuery(usersToFilterOn) : GenerateGenericQuery(usersToFilterOn));
            IDictionary<string, UdcEntity> resultingEntities = new Dictionary<string, UdcEntity>();


            HashSet<string> newUnresolvedMembers = ResolveEntitiesReturnNewUnresolvedMemberDns(query, resultingEntities);
            // Computed once, from the first query's count, which includes users. With 60 users, 60
            // > 50, so one all-groups query runs and the loop breaks after it; with 10 users,
            // groups are resolved level by level.
            bool fetchAllGroups = resultingEntities.Count > CRITICAL_NUMBER_OF_USERS_THRESHOLD;
            // Each round asks for groups whose member attribute holds an id added in the previous
            // round. Ids already collected are not returned as new, so the loop ends once a round
            // finds only known groups, even when groups are nested in a cycle. The generic mode
            // skips this loop entirely.
            while (useOptimizedQuery && newUnresolvedMembers.Any())
            {
                query = GenerateGroupQuery(newUnresolvedMembers, fetchAllGroups);
                newUnresolvedMembers = ResolveEntitiesReturnNewUnresolvedMemberDns(query, resultingEntities);
                if (fetchAllGroups) break;
            }
            return resultingEntities.Values.ToList();
        }

        /// <summary>
        /// Adds each new entity to resultingEntities and returns only the ids it newly added.
        /// SyncUsers uses those ids as the member values for the next group query.
        /// </summary>
        private HashSet<string> ResolveEntitiesReturnNewUnresolvedMemberDns(string query, IDictionary<string, UdcEntity> resultingEntities)
        {
            HashSet<string> unresolvedMembers = new HashSet<string>();

            IEnumerable<LDAPResult> results = SearchForEntities(query);

            foreach (LDAPResult searchResult in results)
            {
                try
                {
                    LDAPResultProperties props = searchResult.Properties;
                    // Node types are read once here and reused by both IsUser checks below.
                    IList<string> nodeTypes = GetProps(NodeType, props).ToList();

                    string userSubPath = _ldapRoot.UserSubPath;
                    // Only users are restricted to the user subpath, compared case-insensitively
                    // at the end of the path; groups are accepted from anywhere under the search
                    // root.
                    if (IsUser(nodeTypes) && !searchResult.Path.EndsWith(userSubPath, StringComparison.OrdinalIgnoreCase))
                        continue; //Do not add users from outside of user path.

                    IList<string> memberOf = GetProps(NodeMemberOf, props);
                    IList<string> members = GetProps(NodeMember, props);
                    IList<string> emails = GetProps(NodeEmail, props);
                    HashSet<UdcAttribute> attributes = new HashSet<UdcAttribute>();
                    AddAttrs(attributes, AttributeType.GroupMembership, memberOf);
                    AddAttrs(attributes, AttributeType.GroupMember, members);
                    AddAttrs(attributes, AttributeType.Email, emails);

                    int lastSlashIndex = Regex.Match(searchResult.Path, @"(?<!\\)/", RegexOptions.RightToLeft).Groups[0].Index;

                    UdcEntity entity = new UdcEntity
                    {
                        ExternalId = searchResult.Path.Substring(lastSlashIndex + 1).Replace("\\/", "/"),
                        Account = GetProp(NodeAccountName, props),
                        FullName = GetProp(NodeFullName, props),
                        Attributes = attributes,
                        IsUser = IsUser(nodeTypes)
                    };

                    // The first entity seen with an id wins; a duplicate is only logged and is not
                    // returned as unresolved, which is what lets the group loop in SyncUsers
                    // finish.
                    if (resultingEntities.ContainsKey(entity.ExternalId))
                    {
                        Log(LogType.Warning, "Duplicate entity with userId '" + entity.ExternalId + "' found in UDC '" + UserDirectoryNameSetting + "' skipping this one");
                    }
                    else
                    {
                        resultingEntities.Add(entity.ExternalId, entity);
                        unresolvedMembers.Add(entity.ExternalId);
                    }
                }
                catch (Exception ex)
                {
                    Log(LogType.Error, "Node initialization exception: " + ex.Message);
                }
            }
            return unresolvedMembers;
        }

        /// <summary>
        /// With NodeType "objectClass", NodeTypeUser "inetOrgPerson", account attribute
        /// "sAMAccountName", users "a" and "b" and no connector filter, this returns
        /// "(&amp;(objectClass=inetOrgPerson)(|(sAMAccountName=a)(sAMAccountName=b)))". With no
        /// users and no filter it returns just "(objectClass=inetOrgPerson)".
        /// </summary>
        private string GenerateUserQuery(string[] toFilterOn)
        {
            if (string.IsNullOrWhiteSpace(NodeTypeUser))
            {
                //If we do not know which attribute-value identifies a user there will be problems.
                throw new UdcException(new UdcLocalizedResource(() => QRS.repository_userdirectoryconnectors_ldap_genericldap_user_attribute_is_empty, UserDirectoryName));
            }

            // UserNodeType, when set, replaces NodeType as the attribute that is tested for the
            // user value.
            string nodeTypePartialString = "(" + (UserNodeType ?? NodeType) + "=" + NodeTypeUser + ")";
            bool hasFilter = toFilterOn != null && toFilterOn.Length > 0;
            if (hasFilter)
            {
                // The OR wrapper is added only for two or more users; a single account term is
                // ANDed directly.
                if (toFilterOn.Length > 1)
                {
                    nodeTypePartialString += "(|";
                }
                // Each account name is passed through FilterSupport.EscapeFilter, and a null id
                // becomes an empty string first.
                nodeTypePartialString = toFilterOn.Aggregate(nodeTypePartialString, (current, userId) => current + "(" + NodeAccountName + "=" + FilterSupport.EscapeFilter(userId ?? "") + ")");
                if (toFilterOn.Length > 1)
                {
                    nodeTypePartialString += ")";
                }
            }

            string returnValue;
            string connectorFilter = UnwrappedConnectorFilter();
            bool connectorFilterIsEmpty = String.IsNullOrWhiteSpace(connectorFilter);
            // Without a filter or user list there is nothing to AND, so the bare node type term is
            // returned.
            if (connectorFilterIsEmpty && !hasFilter)
            {
                returnValue = nodeTypePartialString;
            }
            else
            {
                returnValue = "(&" + nodeTypePartialString + (connectorFilterIsEmpty ? "" : "(" + connectorFilter + ")") + ")";
            }
            return returnValue;
        }

        /// <summary>
        /// With ids "dn1" and "dn2" this returns
        /// "(&amp;(objectClass=group)(|(member=dn1)(member=dn2)))"; in fetch-all mode it returns
        /// only "(objectClass=group)", ignoring the ids.
        /// </summary>
        private string GenerateGroupQuery(IEnumerable<string> groupDns, bool fetchAllGroups)
        {
            if (String.IsNullOrWhiteSpace(NodeTypeGroup))
            {
                // A blank group value is only logged here, and the query is still returned.
                Log(LogType.Warning, "Group type is empty; not doing group resolution for " + UserDirectoryName);
            }

            if (!fetchAllGroups)
            {
                return groupDns.Aggregate(
                    "(&(" + NodeType + "=" + NodeTypeGroup + ")(|", (current, nodeMemberDn) => current + "(" + NodeMember + "=" + FilterSupport.EscapeFilter(nodeMemberDn) + ")") +
                       "))";
            }
            return "(" + NodeType + "=" + NodeTypeGroup + ")";
        }

        /// <summary>
        /// Combines the user term with a group term in an OR. With no filters the result is
        /// "(|(objectClass=inetOrgPerson)(objectClass=group))"; with user "a" it becomes
        /// "(|(&amp;(objectClass=inetOrgPerson)(sAMAccountName=a))(objectClass=group))". The group
        /// term is never narrowed by the user list or the connector filter.
        /// </summary>
        private string GenerateGenericQuery(string[] usersToFilterOn)
        {
            string groupsWilcardRequest;
            // The group check runs before the user check, so this warning can be logged before the
            // exception below.
            if (string.IsNullOrWhiteSpace(NodeTypeGroup))
            {
                //If we dont know how to find the groups, just filter users
                groupsWilcardRequest = "";
                Log(LogType.Warning, "Group type is empty; not doing group resolution for " + UserDirectoryName);
            }
            else
            {
                groupsWilcardRequest = "(" + NodeType + "=" + NodeTypeGroup + ")";
            }

            if (string.IsNullOrWhiteSpace(NodeTypeUser))
            {
                //If we do not know which attribute-value identifies a user there will be problems.
                throw new UdcException(new UdcLocalizedResource(() => QRS.repository_userdirectoryconnectors_ldap_genericldap_user_attribute_is_empty, UserDirectoryName));
            }

            string userWilcardPartialString = "(" + (UserNodeType ?? NodeType) + "=" + NodeTypeUser + ")";
            bool hasFilter = usersToFilterOn != null && usersToFilterOn.Length > 0;
            if (hasFilter)
            {
                if (usersToFilterOn.Length > 1)
                {
                    userWilcardPartialString += "(|";
                }
                userWilcardPartialString = usersToFilterOn.Aggregate(userWilcardPartialString, (current, userId) => current + "(" + NodeAccountName + "=" + FilterSupport.EscapeFilter(userId ?? "") + ")");
                if (usersToFilterOn.Length > 1)
                {
                    userWilcardPartialString += ")";
                }
            }

            string userWithGroupWildcardString;


            string connectorFilter = UnwrappedConnectorFilter();
            bool connectorFilterIsNull = string.IsNullOrWhiteSpace(connectorFilter);
            // The AND wrapper is needed only when there is a filter or a user list to combine with
            // the user term.
            if (connectorFilterIsNull && !hasFilter)
            {
                userWithGroupWildcardString = userWilcardPartialString + groupsWilcardRequest;
            }
            else
            {
                string connectorFilterString = connectorFilterIsNull ? "" : "(" + connectorFilter + ")";
                userWithGroupWildcardString = "(&" + userWilcardPartialString + connectorFilterString + ")" + groupsWilcardRequest;
            }
            // A single term needs no OR; when the group term is empty the user part is returned
            // unwrapped.
            return String.IsNullOrEmpty(groupsWilcardRequest) ? userWithGroupWildcardString : "(|" + userWithGroupWildcardString + ")";
        }

        /// <summary>
        /// The connector filter with a single outer pair of parentheses stripped, so the queries
        /// wrap it exactly once. "(a=b)" becomes "a=b", but "(a=b)(c=d)" becomes "a=b)(c=d",
        /// which is still balanced once rewrapped. An unset filter stays null.
        /// </summary>
        private string UnwrappedConnectorFilter()
        {
            string connectorFilter = (string)Filter;
            if (connectorFilter != null && connectorFilter.StartsWith("(") && connectorFilter.EndsWith(")"))
            {
                connectorFilter = connectorFilter.Substring(1, connectorFilter.Length - 2);
            }
            return connectorFilter;
        }

        /// <summary>
        /// Searches the whole subtree below the root entry. Only attribute names that are non-empty
        /// are requested, and any PageSize or timeout value that fails to parse makes the search
        /// throw.
        /// </summary>
        private IEnumerable<LDAPResult> SearchForEntities(string query)
        {
            Log(LogType.Info, "query: '" + query + "'");
            Log(LogType.Info, "search for users from " + _ldapRoot.WholePath + " (subpath is " + _ldapRoot.UserSubPath + ") and groups from " + _ldapRoot.RootEntry.Path);

            // The list is lazy and is evaluated twice, once for the log line and once for the
            // array.
            IEnumerable<string> properties = new List<string>
            {
                NodeType,
                NodeFullName,
                NodeEmail,
                NodeAccountName,
                NodeMemberOf,
                NodeMember
            }.Where(nodeProp => !String.IsNullOrEmpty(nodeProp));
            Log(LogType.Info, "properties to load for each node: " + string.Join(",", properties));

            // SearchScope.Subtree covers the root entry and all entries below it.
            using (var searcher = Instantiator.NewSearcher(_ldapRoot.RootEntry, query, properties.ToArray(), SearchScope.Subtree))
            {
                if (!string.IsNullOrWhiteSpace(PageSize))
                    searcher.PageSize = int.Parse(PageSize);
                // The timeout applies to every query of a sync separately, not to the sync as a
                // whole.
                searcher.ClientTimeout = TimeSpan.FromSeconds(int.Parse(SyncTimeoutInSeconds));
                IEnumerable<LDAPResult> results = searcher.FindAll();
                return results;
            }
        }

        /// <summary>
        /// Returns the settings in the order they are offered for configuration. UserNodeType is a
        /// plain string and is not among them.
        /// </summary>
        public virtual IEnumerable<UdcSetting> GetConfiguration()
        {
            return new List<UdcSetting>
            {
                UserDirectoryNameSetting,
                Path,
                UserName,
                Password,
                Filter,
                SyncTimeoutInSeconds,
                PageSize,
                NodeType,
                NodeTypeUser,
                NodeTypeGroup,
                NodeAccountName,
                NodeEmail,
                NodeFullName,
                NodeMemberOf,
                NodeMember,
                UseOptimizedQuery,
                AuthenticationType
            };
        }

        /// <summary>
        /// Must run before SyncUsers. FindRoot validates the path before building the root, and the
        /// return value reports whether a directory name was found.
        /// </summary>
        public bool Setup(Logger logger)
        {
            _logger = logger;
            _ldapRoot = FindRoot();
            return IsOperational;
        }

        public void Dispose()
        {
            // Does nothing if Setup never created a root.
            _ldapRoot?.Dispose();
        }

        /// <summary>
        /// Splits the setting on commas and ORs the parsed System.DirectoryServices flags together;
        /// names match case-insensitively. "Secure,Sealing" gives Secure | Sealing, an unknown name
        /// throws a UdcException, and a value of only commas gives None.
        /// </summary>
        public AuthenticationTypes GetAuthenticationTypes()
        {

            if (!string.IsNullOrEmpty(AuthenticationType.Value))
            {
                AuthenticationTypes authenticationTypes = AuthenticationTypes.None;
                foreach (String authenticationTypeName in AuthenticationType.Value.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    AuthenticationTypes authenticationType;
                    if (!Enum.TryParse(authenticationTypeName, true, out authenticationType)) throw new UdcException(() => QRS.repository_userdirectoryconnectors_ldap_genericldap_invalid_authenticationtype);
                    authenticationTypes |= authenticationType;
                }
                return authenticationTypes;
            }
            // FastBind is used only when the setting is empty.
            return AuthenticationTypes.FastBind;

        }


        /// <summary>
        /// Node type attributes are often multi-valued, such as "top", "person", "inetOrgPerson";
        /// any value equal to NodeTypeUser, ignoring case, marks a user.
        /// </summary>
        private bool IsUser(IList<string> nodeTypes)
        {
            return nodeTypes.Contains(NodeTypeUser, StringComparer.InvariantCultureIgnoreCase);
        }

        private static void AddAttrs(HashSet<UdcAttribute> attrs, AttributeType attributeType, IList<string> propVals)
        {
            foreach (string propVal in propVals)
            {
                // The HashSet keeps an attribute only once, subject to UdcAttribute's own
                // equality.
                attrs.Add(new UdcAttribute(attributeType, propVal));
            }
        }

        /// <summary>
        /// Returns the first value of a multi-valued attribute, or "" when it is absent or empty.
        /// </summary>
        private static string GetProp(string propName, LDAPResultProperties props)
        {
            IEnumerable<string> propVals = GetProps(propName, props);
            if (propVals == null || !propVals.Any()) return "";
            return propVals.First();
        }

        /// <summary>
        /// Values are turned into strings with ToString. A missing property bag, a missing
        /// attribute or one with zero values all yield a new empty list, never null.
        /// </summary>
        private static IList<string> GetProps(string propName, LDAPResultProperties props)
        {
            return (props != null && props.Contains(propName) && props[propName].Count > 0) ?
                props[propName].OfType<Object>().Select(o => o.ToString()).ToList() : 
                _mt.ToList();
        }

        /// <summary>
        /// Virtual, so a derived connector can build the root another way. ValidateLdapPath is
        /// given Log, so its messages go to the same logger.
        /// </summary>
        internal virtual LDAPRoot FindRoot()
        {
            LDAPRoot.ValidateLdapPath(Path, Log);
            return new LDAPRoot(Path, UserDirectoryNameSetting, this);
        }
    }
}
