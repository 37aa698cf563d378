/*
 * Integration tests that drive the GenericLDAP, ApacheDs and ActiveDirectory connectors against
 * the one slapd that xUnit starts per test class and hands in as SlapdFixture. Each test builds a
 * connector, sets its settings by display name through SlapdFixture.Configure, calls Setup and
 * then SyncUsers, and checks the returned UdcEntity list by distinguished name. Setup has to run
 * before SyncUsers; the error test shows that SyncUsers without it throws. Every expectation rests
 * on the directory the fixture loads: three users and three groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;
using Repository.UserDirectoryConnectors.LDAP;
using Xunit;

namespace UserDirectoryConnector.Tests
{
    /// <summary>GenericLDAP, ApacheDs and ActiveDirectory over System.DirectoryServices (Mono), against slapd.</summary>
    public class DirectoryServicesConnectorTests : IClassFixture<SlapdFixture>
    {
        /// <summary>
        /// These DNs are compared exactly against the ExternalId values the connectors return, so
        /// they must match the entries loaded by the fixture.
        /// </summary>
        private const string Alice = "uid=alice,ou=people,dc=example,dc=com";
        private const string Bob = "uid=bob,ou=people,dc=example,dc=com";
        private const string Carol = "uid=carol,ou=people,dc=example,dc=com";
        private const string Developers = "cn=developers,ou=groups,dc=example,dc=com";
        private const string Testers = "cn=testers,ou=groups,dc=example,dc=com";
        private const string Engineering = "cn=engineering,ou=groups,dc=example,dc=com";

        private readonly SlapdFixture _slapd;

        public DirectoryServicesConnectorTests(SlapdFixture slapd)
        {
            _slapd = slapd;
        }

        private string Url => "ldap://127.0.0.1:" + _slapd.Port + "/" + SlapdFixture.BaseDn;

        /// <summary>
        /// Returns a GenericLDAP that has not been set up yet; the defaults give valid admin
        /// credentials and no filter, and tests change password or filter to reach error paths.
        /// Each key must match a setting name the connector exposes, since Configure looks it up
        /// with Single.
        /// </summary>
        private GenericLDAP GenericLdap(bool optimized, string password = SlapdFixture.AdminPassword, string filter = "")
        {
            var connector = new GenericLDAP();
            SlapdFixture.Configure(connector, new Dictionary<string, string>
            {
                { "User directory name", "EXAMPLE" },
                { "Path", Url },
                { "User name", SlapdFixture.Admin },
                { "Password", password },
                { "Attribute name of account", "uid" },
                { "Attribute name of display name", "cn" },
                { "Attribute value of node type identifying a group", "groupOfNames" },
                { "Use optimized query", optimized ? "true" : "false" },
                { "LDAP Filter", filter }
            });
            return connector;
        }

        [Fact]
        public void GenericLdapSyncsAllUsersAndGroupsWithTheirAttributes()
        {
            using (GenericLDAP connector = GenericLdap(optimized: false))
            {
                Assert.True(connector.Setup((type, message) => { }));
                Assert.Equal("EXAMPLE", connector.UserDirectoryName);

                // With no account names, SyncUsers returns every user and group under the base DN.
                IList<UdcEntity> entities = connector.SyncUsers();

                // Sorting by DN keeps the assertion independent of the order in which entries come
                // back.
                Assert.Equal(new[] { Alice, Bob, Carol }, entities.Where(e => e.IsUser).Select(e => e.ExternalId).OrderBy(d => d));
                Assert.Equal(new[] { Developers, Engineering, Testers }, entities.Where(e => !e.IsUser).Select(e => e.ExternalId).OrderBy(d => d));
                UdcEntity alice = SlapdFixture.Entity(entities, Alice);
                Assert.Equal("alice", alice.Account);
                Assert.Equal("Alice Archer", alice.FullName);
                Assert.Equal(new[] { "alice@example.com" }, SlapdFixture.Values(alice, "Email"));
                // Only developers is listed, although engineering contains developers: the full
                // query does not report nested membership here, while the optimized test below
                // does return engineering.
                Assert.Equal(new[] { Developers }, SlapdFixture.Values(alice, "GroupMembership"));
                // Groups that are members of another group show up as GroupMember values carrying
                // their DNs.
                Assert.Equal(new[] { Developers, Testers }, SlapdFixture.Values(SlapdFixture.Entity(entities, Engineering), "GroupMember"));
            }
        }

        [Fact]
        public void GenericLdapFullQueryTakesAFilterWrittenInParentheses()
        {
            using (GenericLDAP connector = GenericLdap(optimized: false, filter: "(uid=alice)"))
            {
                connector.Setup((type, message) => { });

                IList<UdcEntity> entities = connector.SyncUsers();

                Assert.Equal(new[] { Alice }, entities.Where(e => e.IsUser).Select(e => e.ExternalId));
                Assert.Equal(3, entities.Count(e => !e.IsUser));
            }
        }

        [Fact]
        public void GenericLdapOptimizedQueryFetchesTheNamedAccountAndItsNestedGroups()
        {
            using (GenericLDAP connector = GenericLdap(optimized: true))
            {
                connector.Setup((type, message) => { });

                IList<UdcEntity> entities = connector.SyncUsers("alice");

                // Users, whose DNs start with "uid", sort before groups, and each part then sorts
                // by name, which gives Alice, Developers, Engineering. Engineering appears only
                // through nesting, because alice is a direct member of developers alone.
                Assert.Equal(new[] { Alice, Developers, Engineering }, entities.Select(e => e.ExternalId).OrderBy(d => d.StartsWith("uid") ? 0 : 1).ThenBy(d => d));
            }
        }

        [Fact]
        public void ApacheDsPresetSyncsNamedAccountsWithAllGroups()
        {
            using (var connector = new ApacheDs())
            {
                SlapdFixture.Configure(connector, new Dictionary<string, string>
                {
                    { "User directory name", "EXAMPLE" }, { "Path", Url }, { "User name", SlapdFixture.Admin }, { "Password", SlapdFixture.AdminPassword }
                });
                Assert.True(connector.Setup((type, message) => { }));

                // Account names passed to SyncUsers select which users are returned; groups are
                // not narrowed by them.
                IList<UdcEntity> entities = connector.SyncUsers("alice", "carol");

                Assert.Equal(new[] { Alice, Carol }, entities.Where(e => e.IsUser).Select(e => e.ExternalId).OrderBy(d => d));
                Assert.Equal(3, entities.Count(e => !e.IsUser));
                Assert.Equal("Carol Cooper", SlapdFixture.Entity(entities, Carol).FullName);
                // The preset reads no memberOf: memberships come from the groups' member attribute only.
                Assert.Empty(SlapdFixture.Values(SlapdFixture.Entity(entities, Alice), "GroupMembership"));
                // Account names are escaped into the filter: "*" is no wildcard and matches no one.
                Assert.DoesNotContain(connector.SyncUsers("*"), e => e.IsUser);
            }
        }

        [Fact]
        public void SetupAndSyncRaiseTheConnectorsErrors()
        {
            // Four cases, each on a fresh connector: syncing before Setup, a wrong password, an
            // empty password that raises InvalidUserInputException rather than UdcException, and a
            // path with a single slash.
            using (GenericLDAP connector = GenericLdap(optimized: false))
            {
                Assert.Equal(QRS.repository_userdirectoryconnectors_ldap_genericldap_ldap_root_is_null,
                    Assert.Throws<UdcException>(() => connector.SyncUsers()).Message);
            }
            using (GenericLDAP connector = GenericLdap(optimized: false, password: "wrong"))
            {
                Assert.Equal(QRS.repository_userdirectoryconnectors_ldap_ldaproot_error_setting_up_connection,
                    Assert.Throws<UdcException>(() => connector.Setup((type, message) => { })).Message);
            }
            using (GenericLDAP connector = GenericLdap(optimized: false, password: ""))
            {
                Assert.Throws<InvalidUserInputException>(() => connector.Setup((type, message) => { }));
            }
            using (GenericLDAP connector = GenericLdap(optimized: false))
            {
                // Configure on an existing connector overrides Path only; the other settings keep
                // the values GenericLdap gave them.
                SlapdFixture.Configure(connector, new Dictionary<string, string> { { "Path", "ldap:/127.0.0.1" } });
                Assert.Equal("The LDAP path 'ldap:/127.0.0.1' is not valid.",
                    Assert.Throws<InvalidLdapPathException>(() => connector.Setup((type, message) => { })).Message);
            }
        }

        [Fact]
        public void ActiveDirectoryStopsAtTheRootDseOfAPlainLdapServer()
        {
            using (var connector = new ActiveDirectory())
            {
                SlapdFixture.Configure(connector, new Dictionary<string, string>
                {
                    { "Path", Url }, { "User name", SlapdFixture.Admin }, { "Password", SlapdFixture.AdminPassword }
                });
                // Log callbacks are collected as "type message" so the test can check what Setup
                // reported before it failed.
                var log = new List<string>();

                // slapd's root DSE has no configurationNamingContext, the entry the connector reads to find
                // the domain partitions (CN=Partitions) and the NETBIOS name.
                Assert.Throws<NullReferenceException>(() => connector.Setup((type, message) => log.Add(type + " " + message)));

                // The RootDSE URL keeps only host and port from Path, drops the base DN and uses
                // the upper-case LDAP scheme.
                Assert.Contains("Debug Looking up RootDSE: LDAP://127.0.0.1:" + _slapd.Port + "/RootDSE", log);
                Assert.Contains(log, line => line.StartsWith("ERROR Setup of ActiveDirectory UDC not successful"));
                // A Setup that fails leaves the connector not operational.
                Assert.False(connector.IsOperational);
            }
        }
    }
}
