/*
 * Runs the core services against a fresh in-memory embedded store for every test. xUnit builds a
 * new class instance per test, so the constructor's documents, roles and admin password never
 * carry over, and Dispose releases the store. Tests act either as user/1, the instance admin, or
 * as users it creates. They check results by loading documents in new sessions. Services report
 * many refusals as a returned string and success as a DTO or null, so tests cast the result or
 * check its type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using AutoMapper;
using NCrontab;
using Raven.Client.Embedded;
using Raven.Client.Indexes;
using Raven.Client.UniqueConstraints;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Providers;
using Velrania.Server.Core.Services;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using Xunit;

namespace Velrania.Server.Core.Tests
{
    // A new instance in an in-memory embedded store, set up as the core service's initialization
    // does: instance roles and security, and the admin user/1 in the InstanceAdmin role.
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// Runs once before the first test, so the mappings every service uses through
        /// Mapper.Engine are configured a single time.
        /// </summary>
        static StoreTests()
        {
            AutoMapperConfiguration.Configure();
        }

        private readonly EmbeddableDocumentStore _store;
        private readonly AuthorizationService _auth;
        private readonly InstanceService _instance;
        private readonly UserService _users;

        public StoreTests()
        {
            Velrania.Tests.MonoConfiguration.KeepTestSettings();
            _store = new EmbeddableDocumentStore { RunInMemory = true };
            // The storage type and the bundle catalogs are set before Initialize, which is when
            // the embedded server picks them up.
            _store.Configuration.DefaultStorageTypeName = "munin";
            // Loads the triggers of three server bundles from their assemblies into the embedded
            // server.
            foreach (var bundle in new[] { typeof(Raven.Bundles.UniqueConstraints.UniqueConstraintsPutTrigger), typeof(Raven.Bundles.Authorization.AuthorizationReadTrigger), typeof(Raven.Bundles.CascadeDelete.CascadeDeleteTrigger) })
                _store.Configuration.Catalog.Catalogs.Add(new AssemblyCatalog(bundle.Assembly));
            // The client-side listener pairs with the unique constraints trigger loaded above.
            _store.RegisterListener(new UniqueConstraintsStoreListener());
            _store.Initialize();
            // Creates every concrete index and transformer creation task from the index assembly,
            // so the queries run by services and tests have their indexes.
            var tasks = typeof(ItemCounts).Assembly.GetTypes().Where(x => !x.IsAbstract
                && (typeof(AbstractIndexCreationTask).IsAssignableFrom(x) || typeof(AbstractTransformerCreationTask).IsAssignableFrom(x)));
            IndexCreation.CreateIndexes(new CompositionContainer(new TypeCatalog(tasks)), _store);

            _auth = new AuthorizationService(_store);
            _instance = new InstanceService(_store, _auth, Mapper.Engine);
            _users = new UserService(_store, _auth, Mapper.Engine, new LicenseService(_instance, _store));

            // A bad login threshold of 3 is what the lockout test counts against.
            var instance = new Instance { Id = SettingsUtil.INSTANCE_ID, Settings = new Dictionary<string, string> { { "badloginthreshold", "3" }, { "badloginwindow", "10" }, { "authtype", null } } };
            var admin = new User { Id = "user/1", Username = "admin", Name = "Administrator", IsActive = true };
            using (var session = _store.OpenSession())
            {
                session.Store(instance);
                session.Store(admin);
                // The authorization paths are set before SaveChanges so the first save already
                // includes them.
                instance.UpdateAuthorizationPath();
                admin.UpdateAuthorizationPath();
                session.SaveChanges();
            }
            // Creates the instance roles and applies security to both documents. It then puts
            // user/1 in InstanceAdmin and gives it the password the login test treats as right.
            _auth.CreateRoles(instance);
            _auth.ApplySecurity(instance);
            _auth.ApplySecurity(admin);
            _auth.AddUsersToRoles(instance, new[] { "user/1" }, Instance.Role.InstanceAdmin);
            _users.SetPassword("user/1", "user/1", "right".ToSecureString());
        }

        public void Dispose()
        {
            _store.Dispose();
        }

        /// <summary>
        /// Creates a user as user/1 and returns its id. The cast throws if Create returns a refusal
        /// string instead of a UserDto, as it does past the licence limit.
        /// </summary>
        private string CreateUser(int n)
        {
            return ((UserDto)_users.Create("user/1", new UserDto { Username = "user" + n, Email = n + "@example.org", Name = "User " + n }, true)).Id;
        }

        [Fact]
        public void BadLoginsAreCountedClearedBySuccessAndLockTheAccount()
        {
            var provider = new DefaultAuthenticationProvider(_store, _instance);
            // Authenticate takes the name by reference, so each call gets a fresh local set to
            // admin.
            Func<string, bool> login = password => { var name = "admin"; return provider.Authenticate(ref name, password.ToSecureString()); };

            // With a threshold of 3, two failures count 2 and the success clears the count. Two
            // more failures count 2 again, and the third consecutive failure reaches 3 and locks
            // the account. After that even the right password throws.
            Assert.False(login("wrong"));
            Assert.False(login("wrong"));
            Assert.True(login("right"));
            Assert.False(login("wrong"));
            Assert.False(login("wrong"));
            Assert.Throws<AccountLockedOutException>(() => login("wrong"));
            Assert.Throws<AccountLockedOutException>(() => login("right"));
        }

        [Fact]
        public void WithoutALicenceTheSixthUserIsRefused()
        {
            Func<int, object> create = n => _users.Create("user/1", new UserDto { Username = "user" + n, Email = n + "@example.org", Name = "User " + n }, true);

            for (var n = 1; n <= 5; n++)
                Assert.IsType<UserDto>(create(n));

            // The sixth create returns a string naming the limit instead of throwing.
            var refused = create(6);
            Assert.Contains("allows 5 users", refused as string);
        }

        [Fact]
        public void TokenForAdminResolvesBackToTheAdminUser()
        {
            var tokens = new AuthenticationTokenService(_store, _instance, new LicenseService(_instance, _store));

            // A token for admin maps back to user/1, while an unknown username gets no token at
            // all.
            var token = tokens.Generate("admin");

            Assert.Equal("user/1", tokens.ResolveUserId(token));
            Assert.Null(tokens.Generate("nobody"));
        }

        // The hub rules rest on the server bundles: its roles and permissions (Authorization), the
        // container name (UniqueConstraints) and the hub's child documents (cascade delete).
        [Fact]
        public void HubMembersPermissionsUniqueNamesAndCascadeDelete()
        {
            // Once other is added, adding third exceeds the member limit of 2. A non-owner may not
            // add members at all, and a successful add is reported as null.
            string owner = CreateUser(2), other = CreateUser(3), third = CreateUser(4);
            var hubs = new HubService(_store, _auth, _users, Mapper.Engine);
            var hub = (HubDto)hubs.Create("user/1", owner, new HubDto { Name = "Sales" }, memberlimit: 2);

            Assert.Equal("Permission denied.", hubs.AddMembers(other, hub.Id, new[] { third }));
            Assert.Null(hubs.AddMembers(owner, hub.Id, new[] { other }));
            Assert.Equal("Member limit exceeded.", hubs.AddMembers(owner, hub.Id, new[] { third }));

            var data = new DataService(_store, _auth, _instance, _users, hubs, null, Mapper.Engine);
            var container = (DataContainerDto)data.CreateContainer(owner, hub.Id, null, new DataContainerDto { Name = "Reports" });
            // A second container with the same name in the same hub comes back as a string instead
            // of a DTO, and the name still resolves to the first container.
            Assert.IsType<string>(data.CreateContainer(owner, hub.Id, null, new DataContainerDto { Name = "Reports" }));
            Assert.Equal(container.Id, data.ResolveContainerName(owner, "Reports", hub.Id, null));

            // Deleting the hub returns null, and its container document is gone with it.
            Assert.Null(hubs.Delete("user/1", hub.Id));
            using (var session = _store.OpenSession())
                Assert.Null(session.Load<DataContainer>(container.Id));
        }

        [Fact]
        public void UserGroupsAndTheirMembersAreShownOnlyToThoseWhoMayAccessTheGroupsHub()
        {
            string sales = CreateUser(2), finance = CreateUser(3);
            var hubs = new HubService(_store, _auth, _users, Mapper.Engine);
            var saleshub = ((HubDto)hubs.Create("user/1", sales, new HubDto { Name = "Sales" })).Id;
            var financehub = ((HubDto)hubs.Create("user/1", finance, new HubDto { Name = "Finance" })).Id;
            var group = ((UserGroupDto)_users.CreateGroup(finance, financehub, new UserGroupDto { Name = "Managers" })).Id;
            Assert.Null(_users.AddUsersToUserGroup(finance, new[] { finance }, group));

            // A member of the hub sees the hub's Everyone group first, while a user of another hub
            // is denied.
            Assert.Equal(UserGroup.GetEveryoneGroup(financehub).Id, _users.GetUserGroups(finance, financehub, 10, 0).First().Id);
            Assert.Throws<PermissionDeniedException>(() => _users.GetUserGroups(sales, financehub, 10, 0));
            // Only finance is in Managers, so of the two ids only finance is kept. Sales asking
            // with its own hub about a group of the finance hub is denied.
            Assert.Equal(new[] { finance }, _users.FilterUsersByUserGroup(finance, group, financehub, new[] { finance, sales }));
            Assert.Throws<PermissionDeniedException>(() => _users.FilterUsersByUserGroup(sales, group, saleshub, new[] { finance }));
        }

        [Fact]
        public void ADashboardIsResolvedByItsNameInItsGroup()
        {
            var owner = CreateUser(2);
            var hubs = new HubService(_store, _auth, _users, Mapper.Engine);
            var hub = ((HubDto)hubs.Create("user/1", owner, new HubDto { Name = "Finance" })).Id;
            var groups = new DashboardGroupService(_store, _users, _auth, Mapper.Engine);
            var group = ((DashboardGroupDto)groups.Create("user/1", hub, new DashboardGroupDto { Name = "Reports" })).Id;
            var dashboards = new DashboardService(_store, _auth, groups, hubs, _users, new ActivityService(_store, _auth, _users, Mapper.Engine), Mapper.Engine);
            // Create returns the stored Dashboard entity here rather than a DTO. ResolveName finds
            // its id by name within the group and gives null for a name that isn't there.
            var dashboard = (Dashboard)dashboards.Create("user/1", group, new DashboardDto { Name = "Quarter", Guid = Guid.NewGuid().ToString() });

            Assert.Equal(dashboard.Id, dashboards.ResolveName("user/1", "Quarter", group));
            Assert.Null(dashboards.ResolveName("user/1", "Year", group));
        }

        [Fact]
        public void ClearingOneEntitysGrantsKeepsTheGrantsOfAnother()
        {
            string owner = CreateUser(2), reader = CreateUser(3), other = CreateUser(4);
            var hubs = new HubService(_store, _auth, _users, Mapper.Engine);
            var hub = ((HubDto)hubs.Create("user/1", owner, new HubDto { Name = "Sales" })).Id;
            Assert.Null(hubs.SetActivityAccess(owner, hub, reader, Hub.ActivityAccess.Read));
            // The fourth argument ties this grant to the dashboardgroup/1 prefix that the clear
            // below targets.
            _auth.GrantOperationToUser<Hub>(hub, Hub.Operation.ReadActivity, other, "dashboardgroup/1/" + other);
            using (var session = _store.OpenSession())
                session.Query<ExplicitPermissionSearch.Result, ExplicitPermissionSearch>().Customize(x => x.WaitForNonStaleResultsAsOfNow()).ToArray();

            _auth.ClearExplicitPermissions("dashboardgroup/1");

            using (var session = _store.OpenSession())
            {
                // Only grants marked explicit are compared: the reader's stays, and the one under
                // dashboardgroup/1 is gone.
                var explicitgrants = session.Load<Hub>(hub).AuthorizationsAllowed.Where(x => x.GrantedBy == "explicit").Select(x => x.Operator);
                Assert.Contains(reader, explicitgrants);
                Assert.DoesNotContain(other, explicitgrants);
            }
        }

        [Fact]
        public void RefreshingAViewRecordsItsStatusAndNextCrontabRun()
        {
            // A connection of the Null type, stored with its authorization path, secured, and with
            // user/1 made its Viewer.
            var connection = new Velrania.Server.Core.Data.Null.Connection { HubId = "hub/1", Name = "none", DataType = "Null" };
            using (var session = _store.OpenSession())
            {
                session.Store(connection);
                connection.UpdateAuthorizationPath();
                session.SaveChanges();
            }
            _auth.CreateRoles(connection);
            _auth.ApplySecurity(connection);
            _auth.AddUsersToRoles(connection, new[] { "user/1" }, DataConnection.Role.Viewer);

            // Crontab 30 6 * * 1 means minute 30, hour 6, on day-of-week 1, so the next run is a
            // Monday at 06:30 within seven days.
            var view = new DataView { Id = "dataview/1", Guid = Guid.NewGuid().ToString(), DataType = "Null", Name = "v", HubId = "hub/1", DataConnectionId = connection.Id, Crontab = "30 6 * * 1" };
            using (var session = _store.OpenSession())
            {
                session.Store(view);
                session.SaveChanges();
            }

            // Taken before the refresh, so the expected occurrence is computed from a moment no
            // later than the one the service uses.
            var before = DateTime.UtcNow;
            new DataService(_store, _auth, _instance, _users, null, null, Mapper.Engine).UpdateView("user/1", view.Id);

            using (var session = _store.OpenSession())
            {
                var updated = session.Load<DataView>(view.Id);
                Assert.NotEqual("Failed", updated.LastStatus);
                Assert.Null(updated.LastError);
                var next = updated.NextRunTime.Value;
                // The stored next run must equal NCrontab's next occurrence after that moment,
                // which also places it on a Monday no more than seven days ahead.
                Assert.Equal(CrontabSchedule.Parse("30 6 * * 1").GetNextOccurrence(before), next);
                Assert.Equal(DayOfWeek.Monday, next.DayOfWeek);
                Assert.True(next > before && next <= before.AddDays(7));
            }
        }

        // A view whose connection was deleted fails in its first phase; the failure is stored.
        [Fact]
        public void ARefreshThatFailsIsRecordedOnTheView()
        {
            // No connection document with this id is ever stored.
            var view = new DataView { Id = "dataview/2", Guid = Guid.NewGuid().ToString(), DataType = "Null", Name = "v", HubId = "hub/1", DataConnectionId = "dataconnection/404", Crontab = "30 6 * * 1" };
            using (var session = _store.OpenSession())
            {
                session.Store(view);
                session.SaveChanges();
            }

            new DataService(_store, _auth, _instance, _users, null, null, Mapper.Engine).UpdateView("user/1", view.Id);

            using (var session = _store.OpenSession())
            {
                var updated = session.Load<DataView>(view.Id);
                // The failure is kept on the view as a status, an error text and an update time,
                // not thrown from UpdateView.
                Assert.Equal("Failed", updated.LastStatus);
                Assert.NotNull(updated.LastError);
                Assert.NotNull(updated.LastUpdate);
            }
        }

        [Fact]
        public void AContainerDoesNotMoveIntoItsOwnChild()
        {
            var owner = CreateUser(2);
            var hub = ((HubDto)new HubService(_store, _auth, _users, Mapper.Engine).Create("user/1", owner, new HubDto { Name = "Finance" })).Id;
            var data = new DataService(_store, _auth, _instance, _users, null, null, Mapper.Engine);
            var parent = (DataContainerDto)data.CreateContainer("user/1", hub, null, new DataContainerDto { Name = "Reports" });
            var child = (DataContainerDto)data.CreateContainer("user/1", hub, parent.Id, new DataContainerDto { Name = "Monthly" });

            // Moving the parent into its own child returns an error result and leaves the parent
            // at the top level with no ParentId.
            Assert.NotNull(data.MoveContainer("user/1", hub, parent.Id, child.Id));
            using (var session = _store.OpenSession())
                Assert.Null(session.Load<DataContainer>(parent.Id).ParentId);
        }
    }
}
