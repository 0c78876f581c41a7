/*
 * Tests the authorization service through a net.tcp client. xUnit builds a new instance of this
 * class per test, so each test opens its own host and channel and Dispose closes them. Sessions
 * are written straight into ActiveUserSession, and permission lists, pipe-joined permission modes
 * and role names are compared with the seeded data. Other tests cover this host's row in
 * SecurityServers and cache refreshes. There, data changed with Exec stays unseen in cached
 * answers until a SecurityCacheRefreshRequest row is added and ProcessCacheRefreshRequests runs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using Lanrator.Security.RBAC.Interfaces;
using Lanrator.Security.RBAC.Services;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Xunit;

namespace Lanrator.Security.Tests
{
    /// <summary>
    /// Calls the service over net.tcp, hosted by type as SecurityServiceRunner hosts it.
    /// </summary>
    public class AuthorizationTests : TestSupport, IDisposable
    {
        private readonly ServiceHost mHost = new ServiceHost(typeof(AuthorizationService));
        private readonly ChannelFactory<IAuthorizationService> mFactory = new ChannelFactory<IAuthorizationService>("AuthorizationService");
        private readonly IAuthorizationService mService;

        public AuthorizationTests()
        {
            // The host is opened before the channel is made, so calls in the tests find the
            // service listening.
            mHost.Open();
            mService = mFactory.CreateChannel();
        }

        public void Dispose()
        {
            // The client factory closes before the host, so its channels end while the service
            // still answers.
            mFactory.Close();
            mHost.Close();
        }

        private static string Session(string user)
        {
            // The row is written directly, without login or the directory; the user is upper-cased
            // as login stores it (the net.tcp login test sees ALICE).
            ActiveUserSession session = new ActiveUserSession { UserName = user.ToUpper(), UserDomain = Domain, ApplicationName = "DESIGNER", LastActivityDate = DateTime.Now };
            session.DBInsert();
            return session.ActiveUserSessionId;
        }

        /// <summary>
        /// Returns the matching modes, each followed by a pipe, for example 3|7|2|, or an empty
        /// string when none match.
        /// </summary>
        private string Modes(string session, string user, string organization, int permissionType, int entityId)
        {
            string modes = null;
            Assert.True(mService.GetPermissions_OrgTypeEntity(session, user, organization, permissionType, entityId, ref modes).IsSuccess);
            return modes;
        }

        private string[] Roles(string session)
        {
            BindingList<Role> roles = new BindingList<Role>();
            Assert.True(mService.GetUserRoles(session, ref roles).IsSuccess);
            // Names keep the order the service returns them in; tests compare them with that
            // order.
            return roles.Select(r => r.RoleName).ToArray();
        }

        private BindingList<Permission> AllPermissions(string session)
        {
            BindingList<Permission> permissions = new BindingList<Permission>();
            Assert.True(mService.GetAllPermissions(session, ref permissions).IsSuccess);
            return permissions;
        }

        private static void Request(string entityName, int entityType)
        {
            Exec("INSERT INTO SecurityCacheRefreshRequest (EntityName, EntityType) VALUES (@p0, @p1)", entityName, entityType);
        }

        [Fact]
        public void PermissionsAndRolesComeFromTheUsersRoles()
        {
            string session = Session("alice");
            BindingList<Permission> byName = new BindingList<Permission>(), byType = new BindingList<Permission>();

            // This lookup takes a user name instead of a session, and the mixed-case Alice still
            // finds alice's permission.
            Assert.True(mService.GetPermissionsByUserNameType("Alice", PermissionTypeEnum.User, ref byName).IsSuccess);
            Assert.True(mService.GetPermissionsByType(session, PermissionTypeEnum.User, ref byType).IsSuccess);
            BindingList<Permission> all = AllPermissions(session);

            Assert.Equal("Users", byName.Single().RoleName);
            Assert.Equal(1, byType.Single().PermissionMode);
            Assert.Equal(new[] { 0, 1, 2, 3 }, all.Select(p => p.Counter));
            // alice holds four permissions, numbered by Counter 0 to 3, with modes 3, 7, 2 and 1.
            Assert.Equal(new[] { 3, 7, 2, 1 }, all.Select(p => p.PermissionMode));
            // The apostrophe in the organisation name is carried through intact.
            Assert.Equal("O'Brien Ltd", all[0].OrganizationName);
            Assert.Equal(new[] { "Engineers", "Users" }, Roles(session));
            // The unfiltered table and the cached permissions object live side by side.
            Assert.Equal(4, ResolvedUserPermissionsCache.GetByUserNameAndFilter("alice", null).Rows.Count);
            // A second call is answered with the same four permissions.
            Assert.Equal(4, AllPermissions(session).Count);
        }

        [Fact]
        public void PermissionModesAreFilteredByOrganisationTypeEntityAndInstance()
        {
            string session = Session("alice");
            string modes = null;

            // Narrowing step by step: type 0 on entity 100 gives 3|7|2|, type 5 gives 3|7|, adding
            // O'Brien Ltd leaves 3|, and Acme with entity 999 gives nothing.
            Assert.Equal("3|7|2|", Modes(session, "alice", "", 0, 100));
            Assert.Equal("3|7|", Modes(session, "alice", "", 5, 100));
            Assert.Equal("3|", Modes(session, "alice", "O'Brien Ltd", 5, 100));
            Assert.Equal("", Modes(session, "alice", "Acme", 5, 999));
            Assert.True(mService.GetPermissions_OrgTypeInstanceId(session, "alice", "", 0, "PART-1", ref modes).IsSuccess);
            Assert.Equal("3|2|", modes);
            Assert.True(mService.GetPermissions_OrgTypeInstanceId(session, "alice", "Acme", 6, "PART-1", ref modes).IsSuccess);
            Assert.Equal("2|", modes);
            // The modes returned here, 1|, are carol's, asked through alice's session.
            Assert.True(mService.GetImpersonatorPermissions_OrgTypeEntityId(session, "alice", "carol", "", 1, 0, ref modes).IsSuccess);
            Assert.Equal("1|", modes);
        }

        [Fact]
        public void AnUnknownOrAnotherUsersSessionFailsValidation()
        {
            // carol's valid session is used to ask about alice, so a session must belong to the
            // user it asks about.
            string carol = Session("carol"), unknown = Guid.NewGuid().ToString(), modes = null;
            BindingList<Permission> permissions = new BindingList<Permission>();
            BindingList<Role> roles = new BindingList<Role>();

            Assert.Equal("Session validation failed.", mService.GetPermissionsByType(unknown, PermissionTypeEnum.User, ref permissions).Message);
            Assert.Equal("Session validation failed.", mService.GetAllPermissions(unknown, ref permissions).Message);
            Assert.Equal("Session validation failed.", mService.GetUserRoles(unknown, ref roles).Message);
            Assert.Equal("Session validation failed.", mService.GetPermissions_OrgTypeEntity(carol, "alice", "", 0, 100, ref modes).Message);
            Assert.Equal("Session validation failed.", mService.GetPermissions_OrgTypeInstanceId(carol, "alice", "", 0, "PART-1", ref modes).Message);
            Assert.Equal("Session validation failed.", mService.GetImpersonatorPermissions_OrgTypeEntityId(unknown, "carol", "alice", "", 0, 100, ref modes).Message);
            // An unknown session id is also written to the event log.
            Assert.True(EventLogged("Invalid userSessionGuid: " + unknown));
        }

        [Fact]
        public void ThisHostRegistersOnceAndKeepsItsServerIdOnTheNextStart()
        {
            SecurityServers.Initialize();
            object serverId = Scalar("SELECT ServerId FROM SecurityServers WHERE HostName = @p0", Environment.MachineName);

            // A fresh AppDomain with the same setup starts with clean static state, like a new
            // start of the server, yet shares the database.
            AppDomain nextStart = AppDomain.CreateDomain("next start", null, AppDomain.CurrentDomain.SetupInformation);
            nextStart.DoCallBack(SecurityServers.Initialize);
            AppDomain.Unload(nextStart);

            // The 1L matches PostgreSQL's 64-bit COUNT; one row with the same ServerId shows the
            // second start reused this host's row.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM SecurityServers"));
            Assert.Equal(serverId, Scalar("SELECT ServerId FROM SecurityServers"));
        }

        [Fact]
        public void AUserRequestDropsTheUserFromBothCachesAndMovesLastUpdateCacheIdOn()
        {
            string session = Session("alice");
            Assert.Equal("3|7|2|", Modes(session, "alice", "", 0, 100));
            Assert.Contains("Engineers", Roles(session));
            // Removes alice from role 2 (Engineers); the next query still gives the cached 3|7|2|.
            Exec("DELETE FROM EmployeeRole WHERE EmployeeId = 1 AND RoleId = 2");
            Assert.Equal("3|7|2|", Modes(session, "alice", "", 0, 100));

            // EntityType 1 asks for a user's refresh, named in a different case from the
            // session's.
            Request("Alice", 1);
            SecurityServers.ProcessCacheRefreshRequests();

            Assert.Equal("", Modes(session, "alice", "", 0, 100));
            Assert.DoesNotContain("Engineers", Roles(session));
            // LastUpdateCacheId moves to the highest request id once the requests are processed.
            Assert.Equal(Scalar("SELECT MAX(SecurityCacheRefreshRequestId) FROM SecurityCacheRefreshRequest"), LastUpdateCacheId());
        }

        [Fact]
        public void AnOrganisationRequestDropsOnlyItsUsersFromBothCaches()
        {
            string alice = Session("alice"), bob = Session("bob");
            Assert.Equal("3|", Modes(alice, "alice", "O'Brien Ltd", 5, 100));
            Assert.Equal(new[] { "Engineers", "Users" }, Roles(alice));
            Assert.Equal(new[] { "Disabled" }, Roles(bob));
            // alice's role gains a permission for the organisation; alice and bob (who has none
            // there) both join another role.
            Exec("INSERT INTO RolePermission VALUES (2, 5, 4, 100, 'PART-3', 'O''Brien Ltd')");
            // Employee 1 (alice) joins role 3 and employee 2 (bob) joins role 1.
            Exec("INSERT INTO EmployeeRole VALUES (1, 3), (2, 1)");

            // EntityType 3 refreshes an organisation's users.
            Request("O'Brien Ltd", 3);
            SecurityServers.ProcessCacheRefreshRequests();

            // alice is reloaded: the new permission adds 4, and Disabled joins her roles.
            Assert.Equal("3|4|", Modes(alice, "alice", "O'Brien Ltd", 5, 100));
            Assert.Equal(new[] { "Disabled", "Engineers", "Users" }, Roles(alice));
            // bob has no permission in O'Brien Ltd, so his cached roles stay as they were and miss
            // Users.
            Assert.Equal(new[] { "Disabled" }, Roles(bob));
        }

        [Fact]
        public void ARoleRequestDropsCachedHoldersAndCurrentMembers()
        {
            string alice = Session("alice"), carol = Session("carol"), bob = Session("bob");
            Assert.Equal("3|7|2|", Modes(alice, "alice", "", 0, 100));
            Assert.Equal(new[] { "Users" }, Roles(carol));
            Assert.Single(AllPermissions(carol));
            Assert.Equal(new[] { "Disabled" }, Roles(bob));
            // carol leaves the role and bob joins it; the role's permission changes.
            Exec("DELETE FROM EmployeeRole WHERE EmployeeId = 3");
            Exec("INSERT INTO EmployeeRole VALUES (2, 1)");
            Exec("UPDATE RolePermission SET ObjectMetaId = 100 WHERE RoleId = 1");

            // EntityType 2 refreshes a role's users.
            Request("Users", 2);
            SecurityServers.ProcessCacheRefreshRequests();

            // carol, who left the role, now has no roles and no permissions; bob, who joined, sees
            // Users; and alice's modes on entity 100 gain 1.
            Assert.Equal(new string[0], Roles(carol));
            Assert.Equal(new[] { "Disabled", "Users" }, Roles(bob));
            Assert.Equal("3|7|2|1|", Modes(alice, "alice", "", 0, 100));
            Assert.Empty(AllPermissions(carol));
        }
    }
}
