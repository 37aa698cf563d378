/*
 * Presets the inherited GenericLDAP settings: inetOrgPerson users, groupOfNames groups, uid
 * accounts, cn full names, member links, an empty memberOf attribute and a page size of 1000.
 */
using Repository.Localization;

namespace Repository.UserDirectoryConnectors.LDAP
{
    public class ApacheDs : GenericLDAP
    {
        public ApacheDs()
        {
            NodeTypeUser.Value = "inetOrgPerson";
            NodeTypeGroup.Value = "groupOfNames";
            NodeAccountName.Value = "uid";
            NodeFullName.Value = "cn";
            NodeMember.Value = "member";
            NodeMemberOf.Value = "";
            PageSize.Value = "1000";
        }

        public override string UserDirectoryTypeLocalizedName => QRS.repository_userdirectoryconnectors_apache_ds_userdirectorytype;
    }
}
