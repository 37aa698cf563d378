/*
 * Turns the entries of a directory search response into UdcEntity objects and appends them to a
 * list the caller supplies. For each entry it collects attribute values under the setting keys
 * "email", "memberOf", "member" and any comma-separated custom attribute names. It then adds one
 * entity keyed by the entry's distinguished name. Entries whose distinguished name is already in
 * the list are logged and skipped. The set it returns holds only the names added by this call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.Protocols;
using Garvovex.Sense.UserDirectoryConnector;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class AdvancedLdapResponse
    {
        private readonly Logger _logger;
        private readonly SearchResponse _searchResponse;

        public AdvancedLdapResponse(SearchResponse searchResponse, Logger logger)
        {
            _searchResponse = searchResponse;
            _logger = logger;
        }

        /// <summary>
        /// Leaves both fields null, so the virtual members below dereference a null response unless
        /// a subclass overrides them.
        /// </summary>
        public AdvancedLdapResponse()
        {
        }

        public virtual string ResultCode => _searchResponse.ResultCode.ToString();

        public virtual int Count => _searchResponse.Entries.Count;

        public virtual HashSet<string> ConvertToUdcEntities(List<UdcEntity> udcEntities, Dictionary<string, UdcSetting> settings)
        {
            return Convert(_searchResponse.Entries, udcEntities, settings);
        }

        /// <summary>
        /// Each settings key read here ("email", "memberOf", "member", "customAttributes", "name",
        /// "account", "displayName", "node", "userId") must exist, or the dictionary indexer
        /// throws.
        /// </summary>
        private HashSet<string> Convert(SearchResultEntryCollection resultEntryCollection, List<UdcEntity> udcEntities, Dictionary<string, UdcSetting> settings)
        {
            var usersOfCurrentAdConnection = new HashSet<string>();
            foreach (SearchResultEntry searchResponseEntry in resultEntryCollection)
            {
                var attrs = searchResponseEntry.Attributes;

                // Exact, case-sensitive comparison: attribute values {"top","person"} with the
                // setting value "person" give true. A missing attribute gives false.
                bool IsUser(DirectoryAttribute directoryAttribute, string attribValToCheck)
                {
                    if (directoryAttribute == null) return false;
                
                    for (var i = 0; i < directoryAttribute.Count; i++)
                        if (directoryAttribute[i].ToString() == attribValToCheck)
                            return true;
                    return false;
                }


                var attributes = new HashSet<UdcAttribute>();
                AddAttrs(attributes, AttributeType.Email, attrs[settings["email"].Value]);
                AddAttrs(attributes, AttributeType.Group, attrs[settings["memberOf"].Value]);
                AddAttrs(attributes, AttributeType.Other, attrs[settings["member"].Value]);
                if (!string.IsNullOrEmpty((string) settings["customAttributes"])) {
                    // Empty items are dropped but names are not trimmed, so "title,,dept" gives
                    // "title" and "dept", while "title, dept" keeps " dept" with its space.
                    var customAttributes = settings["customAttributes"].Value.Split(new[]{','},
                        StringSplitOptions.RemoveEmptyEntries);
                    foreach(var customAttrType in customAttributes)
                        AddAttrs(attributes, customAttrType, attrs[customAttrType]);
                }
                // The check covers entities from earlier calls that share the same list. It runs
                // after the attributes are built, so the attributes of a skipped entry are
                // discarded.
                if (udcEntities.Any((entity) => entity.ExternalId == searchResponseEntry.DistinguishedName))
                {
                    Log(LogType.Warn,
                        "Duplicate entity with userId '" + searchResponseEntry.DistinguishedName + "' found in UDC '" + settings["name"].Value + "' skipping this one");
                    continue;
                }
                udcEntities.Add(new UdcEntity
                {
                    Account = GetProp(attrs, settings["account"].Value),
                    Attributes = attributes,
                    ExternalId = searchResponseEntry.DistinguishedName,
                    FullName = GetProp(attrs, settings["displayName"].Value),
                    IsUser = IsUser(attrs[settings["node"].Value], settings["userId"].Value)
                });
                // Only entries actually added reach the returned set; skipped duplicates are left
                // out.
                usersOfCurrentAdConnection.Add(searchResponseEntry.DistinguishedName);
            }
            
            return usersOfCurrentAdConnection;
        }

        private void AddAttrs(HashSet<UdcAttribute> attrs, AttributeType attributeType, DirectoryAttribute directoryAttribute)
        {
            // An attribute missing from the entry adds nothing. Otherwise every value is added
            // with the given type.
            if (directoryAttribute == null) return;
            for (var i = 0; i < directoryAttribute.Count; i++)
                attrs.Add(new UdcAttribute(attributeType, directoryAttribute[i].ToString()));
        }
        private void AddAttrs(HashSet<UdcAttribute> attrs, string attributeType, DirectoryAttribute directoryAttribute)
        {
            if (directoryAttribute == null) return;
            for (var i = 0; i < directoryAttribute.Count; i++)
                attrs.Add(new UdcAttribute(attributeType, directoryAttribute[i].ToString()));
        }

        private string GetProp(SearchResultAttributeCollection attrs, string propName)
        {
            // Returns the first value only, or "" when the collection is null or the attribute is
            // absent or empty.
            if (attrs?.Contains(propName) == true && attrs[propName].Count > 0)
                return attrs[propName][0].ToString();
            return "";
        }

        private void Log(LogType type, string msg)
        {
            _logger?.Invoke(type, msg);
        }
    }
}
