/*
 * Integration tests that run the AdvancedLDAP connector against a slapd server supplied by a
 * shared class fixture. Each test builds a connector through the Connector helper, which writes a
 * settings dictionary onto it and calls Setup. The test then calls SyncUsers and checks the
 * returned entities or the exception raised. Together the tests cover a full sync, the optimized
 * query for one named account, a search filter, bind failures and the parsing of the flags
 * setting.
 */
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.UserDirectoryConnectors.LDAP;
using Xunit;

namespace UserDirectoryConnector.Tests
{
    /// <summary>AdvancedLDAP over System.DirectoryServices.Protocols (.NET, libldap), against slapd.</summary>
    public class AdvancedLdapTests : IClassFixture<SlapdFixture>
    {
        /// <summary>
        /// Distinguished names from the fixture's data, matched against each entity's ExternalId
        /// and against attribute values.
        /// </summary>
        private const string Alice = "uid=alice,ou=people,dc=example,dc=com";
        private const string Developers = "cn=developers,ou=groups,dc=example,dc=com";
        private const string Engineering = "cn=engineering,ou=groups,dc=example,dc=com";

        /// <summary>
        /// xUnit creates this fixture once and shares it across every test in the class, so all
        /// tests read the same directory contents.
        /// </summary>
        private readonly SlapdFixture _slapd;

        public AdvancedLdapTests(SlapdFixture slapd)
        {
            _slapd = slapd;
        }

        /// <summary>
        /// Each call builds a new connector, so no test shares connector state with another. The
        /// defaults give a valid admin bind with no flags and no filter.
        /// </summary>
        private AdvancedLDAP Connector(bool optimized, string password = SlapdFixture.AdminPassword, string flags = "", string filter = "")
        {
            var connector = new AdvancedLDAP();
            SlapdFixture.Configure(connector, new Dictionary<string, string>
            {
                { "User directory name", "EXAMPLE" },
                { "Host", "127.0.0.1:" + _slapd.Port },
                { "User name", SlapdFixture.Admin },
                { "Password", password },
                { "Base DN", SlapdFixture.BaseDn },
                { "Attribute value of node type identifying a group", "groupOfNames" },
                { "Attribute name of account", "uid" },
                { "Attribute name of display name", "cn" },
                { "Use optimized query", optimized ? "true" : "false" },
                { "Flags", flags },
                { "LDAP Filter", filter }
            });
            // The callback ignores everything passed to it, so whatever the connector reports
            // through it has no effect on a test.
            connector.Setup((type, message) => { });
            return connector;
        }

        [Fact]
        public void AdvancedLdapSyncsAllUsersAndGroupsWithTheirAttributes()
        {
            using (AdvancedLDAP connector = Connector(optimized: false))
            {
                IList<UdcEntity> entities = connector.SyncUsers();

                // The fixture's directory holds three user entries and three groupOfNames entries.
                Assert.Equal(3, entities.Count(e => e.IsUser));
                Assert.Equal(3, entities.Count(e => !e.IsUser));
                UdcEntity alice = SlapdFixture.Entity(entities, Alice);
                Assert.Equal("alice", alice.Account);
                Assert.Equal("Alice Archer", alice.FullName);
                Assert.Equal(new[] { "alice@example.com" }, SlapdFixture.Values(alice, "Email"));
                // Alice's Group values hold only Developers, not Engineering, so a full sync
                // reports direct membership only.
                Assert.Equal(new[] { Developers }, SlapdFixture.Values(alice, "Group"));
                // The group's members appear under "Other", in this order.
                Assert.Equal(new[] { Alice, "uid=bob,ou=people,dc=example,dc=com" }, SlapdFixture.Values(SlapdFixture.Entity(entities, Developers), "Other"));
            }
        }

        [Fact]
        public void AdvancedLdapOptimizedQueryFetchesTheNamedAccountAndItsNestedGroups()
        {
            using (AdvancedLDAP connector = Connector(optimized: true))
            {
                IList<UdcEntity> entities = connector.SyncUsers("alice");

                // Engineering is not in Alice's own Group values, so the optimized query reaches
                // it through Developers, and results come in this order.
                Assert.Equal(new[] { Alice, Developers, Engineering }, entities.Select(e => e.ExternalId));
            }
        }

        [Fact]
        public void AdvancedLdapFullQueryTakesAFilterWrittenInParentheses()
        {
            using (AdvancedLDAP connector = Connector(optimized: false, filter: "(uid=alice)"))
            {
                IList<UdcEntity> entities = connector.SyncUsers();

                // The filter narrows only the users; all three groups are still returned.
                Assert.Equal(new[] { Alice }, entities.Where(e => e.IsUser).Select(e => e.ExternalId));
                Assert.Equal(3, entities.Count(e => !e.IsUser));
            }
        }

        [Fact]
        public void AdvancedLdapPassesOnBindErrorsAndRejectsUnknownFlags()
        {
            using (AdvancedLDAP connector = Connector(optimized: false, password: "wrong"))
            {
                // A failed bind surfaces as the library's LdapException rather than as a
                // UdcException.
                Assert.Throws<LdapException>(() => connector.SyncUsers());
            }
            using (AdvancedLDAP connector = Connector(optimized: false, flags: "bogus"))
            {
                // An unrecognised flag is reported as a UdcException whose message names the
                // directory.
                Assert.Equal("The flags setting of user directory 'EXAMPLE' holds an unknown flag.",
                    Assert.Throws<UdcException>(() => connector.SyncUsers()).Message);
            }
            // A flag written after a comma and a space takes effect: ssl on slapd's plain port fails.
            using (AdvancedLDAP connector = Connector(optimized: false, flags: "allprops, ssl"))
            {
                Assert.Throws<LdapException>(() => connector.SyncUsers());
            }
        }
    }
}
