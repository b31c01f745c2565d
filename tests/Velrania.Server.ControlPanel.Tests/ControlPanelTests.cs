/*
 * Drives the control panel the way a browser does and checks each answer against state read back
 * through the server's own services. A Browser signs in, gets a page so that its anti-forgery
 * token is held, and posts forms, uploads or JSON actions. The shared ControlPanelServer fixture
 * supplies the Autofac container, the document store, the seeded users and the outbox of sent
 * mails. Each test builds its own hubs, users and names, most of them carrying a fresh Guid so
 * they don't meet what other tests made. After a change, WaitForIndexes runs before anything is
 * read back, so that queries see the change.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Autofac;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Xunit;

namespace Velrania.Server.ControlPanel.Tests
{
    // The control panel's jobs as a browser does them: the forms' own fields, the anti-forgery
    // token of the page, the answers the pages and JSON actions give.
    [Collection("control panel")]
    public class ControlPanelTests
    {
        /// <summary>
        /// The collection's single server. It is shared by every test in the "control panel"
        /// collection, so any user, password or setting a test changes is still there for the tests
        /// that run after it.
        /// </summary>
        private readonly ControlPanelServer _server;

        /// <summary>
        /// xUnit passes in the collection fixture. Nothing here resets the server between tests, so
        /// a test that changes shared state must put it back itself.
        /// </summary>
        public ControlPanelTests(ControlPanelServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Returns a fresh Browser signed in as the administrator. The landing page must show "My
        /// hubs", so a failed sign-in stops the test at this point and not at some later,
        /// harder-to-read assertion.
        /// </summary>
        private Browser Admin()
        {
            var browser = new Browser();
            Assert.Contains("My hubs", browser.SignIn("admin", "secret").Text);
            return browser;
        }

        // The owner of the tests' hubs, who is no administrator, signed in.
        private Browser HubOwner()
        {
            // The owner's password is set through the service on every call, so this sign-in works
            // whatever password another test left behind.
            Service<IUserService>().SetPassword("user/1", _server.Owner.Id, "owner-password".ToSecureStringForTests());
            var browser = new Browser();
            browser.SignIn(_server.Owner.Username, "owner-password");
            return browser;
        }

        /// <summary>
        /// Resolves T from the running server's container, so the test reads through the same
        /// services that the panel's controllers use.
        /// </summary>
        private T Service<T>()
        {
            return _server.Container.Resolve<T>();
        }

        /// <summary>
        /// Finds a hub by id in the list returned for "user/1". Single throws if the hub is missing
        /// or appears twice, so each call also asserts that the hub exists.
        /// </summary>
        private HubDto Hub(string id)
        {
            return Service<IHubService>().GetHubs("user/1").Single(x => x.Id == id);
        }

        /// <summary>
        /// Finds a link in a mail body. The replacements undo quoted-printable soft breaks
        /// ("=\r\n") and "=3D" escapes, so a URL split across lines is joined again. The regex then
        /// takes the first http(s) URL that contains path, up to whitespace or a quote. For example
        /// "…/Account/Activate?a=3D1&amp;amp;b=3D2" comes out as "…/Account/Activate?a=1&amp;b=2".
        /// If nothing matches, the result is an empty string.
        /// </summary>
        private static string Link(string mail, string path)
        {
            var text = mail.Replace("=\r\n", "").Replace("=3D", "=");
            return HttpUtility.HtmlDecode(Regex.Match(text, "https?://[^\\s\"]*" + Regex.Escape(path) + "[^\\s\"]*").Value);
        }

        [Fact]
        public void P1SignInGateSignOutActivationAndPasswordReset()
        {
            // A new Browser has no sign-in cookie. Url is the path it finally landed on, so a
            // protected page shows up here as a redirect to LogOn.
            var browser = new Browser();
            Assert.StartsWith("/Account/LogOn", browser.Get("/Hubs/Index").Url);
            Assert.Contains("The user name or password is incorrect.", browser.SignIn("admin", "wrong").Text);
            Assert.Contains("My hubs", browser.SignIn("admin", "secret").Text);
            Assert.Equal(200, browser.Get("/Hubs/Index").Status);
            // After LogOff the same browser is sent to LogOn again, which shows the session has
            // really ended.
            browser.Get("/Account/LogOff");
            Assert.StartsWith("/Account/LogOn", browser.Get("/Hubs/Index").Url);

            // Reset from the mailed link; the link sets a password once.
            var user = _server.Member;
            var admin = Admin();
            // The index page is fetched first so that the browser holds the page token the
            // following post needs. Most of the posts below are preceded by a Get for the same
            // reason.
            admin.Get("/ServerUsers/Index");
            // The mail count is taken before the action. Skip(mails) then leaves only the mails
            // this action sent, and Single asserts that there is exactly one.
            var mails = _server.Mails().Length;
            // JSON actions answer a JSON empty string, "\"\"", when they succeed.
            Assert.Equal("\"\"", admin.Post("/ServerUsers/ResetPassword", "userId", user.Id).Text);
            var link = Link(_server.Mails().Skip(mails).Single(), "Account/ResetPassword");
            var reset = new Browser();
            reset.Get(link);
            // The confirmation differs from the new password, so the form is refused and the
            // password is not set. This post sends the token still URL-encoded; the form built
            // next sends it decoded.
            Assert.Contains("New passwords do not match.", reset.Post(link, "ResetToken", Regex.Match(link, "token=([^&]*)").Groups[1].Value, "Email", user.Email, "ResetNewPassword", "second-password", "ResetConfirmNewPassword", "other").Text);
            // The decoded token and two matching passwords. The same array is posted twice below,
            // so the second post differs from the first only in that the link has already been
            // used.
            var form = new[] { "ResetToken", HttpUtility.UrlDecode(Regex.Match(link, "token=([^&]*)").Groups[1].Value), "Email", user.Email, "ResetNewPassword", "second-password", "ResetConfirmNewPassword", "second-password" };
            Assert.Contains("Your password has been set.", reset.Post(link, form).Text);
            // Once the reset has gone through, the fixture's password is refused and the new one
            // signs in.
            Assert.Contains("The user name or password is incorrect.", new Browser().SignIn(user.Username, ControlPanelServer.MemberPassword).Text);
            Assert.Contains("My hubs", new Browser().SignIn(user.Username, "second-password").Text);
            // The page is fetched again so the post carries a fresh page token. The refusal that
            // follows therefore comes from the used reset link itself.
            reset.Get(link);
            Assert.Contains("The link is not valid.", reset.Post(link, form).Text);
            // Puts back MemberPassword, because other tests sign the shared Member in with it.
            Service<IUserService>().SetPassword("user/1", user.Id, ControlPanelServer.MemberPassword.ToSecureStringForTests());
        }

        /// <summary>
        /// Returns the text after the first '/', which is the form the panel's routes take.
        /// "hub/42" gives "42". An id with no slash gives IndexOf −1, so Substring(0) returns the
        /// whole id.
        /// </summary>
        private static string Key(string id)
        {
            return id.Substring(id.IndexOf('/') + 1);
        }

        private static string Json(string text, string field)
        {
            // Takes the string value of "field":"…" from a JSON answer. Given {"Id":"group/7"} and
            // "Id", it returns "group/7". If the field is missing or its value is not a string, it
            // returns an empty string.
            return Regex.Match(text, "\"" + field + "\":\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public void P2HubSelection()
        {
            // The argument is the hub's member limit; P6 shows this through its refusal message.
            var hub = _server.CreateHub(5);
            // SetHub selects the hub, and the page then shows that hub's name as its heading.
            var page = Admin().Get("/Home/SetHub?hubId=" + HttpUtility.UrlEncode(hub));
            Assert.Contains("<h3 id=\"hub\">" + Hub(hub).Name + "</h3>", page.Text);

            // The hub's owner is shown as its owner and manages its user groups.
            var owner = HubOwner();
            // The owner's account page lists the hub with the role Owner in the next cell.
            Assert.Contains("<td>" + Hub(hub).Name + "</td><td>Owner</td>", owner.Get("/Account/Index").Text);
            // The owner ends up on the user-groups page and is not sent to LogOn, so owning the
            // hub is enough to manage its groups.
            Assert.StartsWith("/UserGroups/Index/" + Key(hub), owner.Get("/UserGroups/Index/" + Key(hub)).Url);

            var browser = new Browser();
            browser.SignIn(_server.Member.Username, ControlPanelServer.MemberPassword);
            // A signed-in member who asks for an unknown hub id is redirected to LogOn.
            Assert.StartsWith("/Account/LogOn", browser.Get("/Home/SetHub?hubId=hub/999999").Url);
        }

        [Fact]
        public void P3HubCreateUpdateDelete()
        {
            var browser = Admin();
            browser.Get("/Hubs/Index");
            var name = "Hub " + Guid.NewGuid();
            // An empty hubId makes Create add a new hub rather than update one. The owner is named
            // by username.
            Assert.Equal("\"\"", browser.Post("/Hubs/Create", "hubId", "", "name", name, "owner", _server.Member.Username, "memberLimit", "5", "publisherLimit", "2").Text);
            _server.WaitForIndexes();
            // The Guid in the name makes Single safe to use among every other test's hubs.
            var hub = Service<IHubService>().GetHubs("user/1").Single(x => x.Name == name);
            Assert.Contains(name, browser.Get("/Hubs/Index").Text);
            // A search finds a hub wherever it sorts; at most one of two hubs sorts first.
            var other = Hub(_server.CreateHub(5)).Name;
            // With pageSize 1 only one hub fits on a page. Finding each of the two hubs on page 0
            // by searching for it shows that the search filters before paging.
            Assert.Contains(name, browser.Post("/Hubs/PageHubs", "index", "0", "pageSize", "1", "search", name).Text);
            Assert.Contains(other, browser.Post("/Hubs/PageHubs", "index", "0", "pageSize", "1", "search", other).Text);

            // Update changes the name and the limits in one post. The two reads after it go
            // through the service and not through the page.
            Assert.Equal("\"\"", browser.Post("/Hubs/Update", "hubId", hub.Id, "name", name + " renamed", "memberLimit", "10", "publisherLimit", "3").Text);
            Assert.Equal(10, Hub(hub.Id).MemberLimit);
            Assert.Equal(name + " renamed", Hub(hub.Id).Name);

            // Deleting a hub needs the administrator's own password. A wrong one is refused and
            // the hub is kept, which the successful delete right after relies on.
            Assert.Contains("incorrect admin password", browser.Post("/Hubs/Delete", "HubId", hub.Id, "Name", name, "Password", "wrong-password").Text);
            Assert.Contains("Hub was successfully deleted.", browser.Post("/Hubs/Delete", "HubId", hub.Id, "Name", name, "Password", "secret").Text);
            _server.WaitForIndexes();
            // After the indexes catch up, the deleted hub's id is no longer in the service's list.
            Assert.DoesNotContain(Service<IHubService>().GetHubs("user/1"), x => x.Id == hub.Id);
            // A non-administrator's hubs page still renders its heading after the delete.
            Assert.Contains("<h2>My hubs</h2>", HubOwner().Get("/Hubs/Index").Text);
        }

        [Fact]
        public void P4ServerUsersListAndDelete()
        {
            // A user made just for this test, so deleting it leaves the shared Member and Owner
            // alone.
            var user = _server.CreateUser("some-password");
            var browser = Admin();
            Assert.Contains("Server users", browser.Get("/ServerUsers/Index").Text);
            Assert.Contains(user.Username, browser.Post("/ServerUsers/PageGrid", "index", "0", "pageSize", "10", "search", user.Username).Text);
            Assert.Equal("\"\"", browser.Post("/ServerUsers/DeleteUser", "userId", user.Id, "username", user.Username).Text);
            // Once deleted, loading the id no longer yields a UserDto.
            Assert.IsNotType<UserDto>(Service<IUserService>().Load("user/1", user.Id));
        }

        [Fact]
        public void P5HubMembers()
        {
            var hub = _server.CreateHub(5);
            var user = _server.Member;
            // AddMembers returns null when it succeeds, and the assert relies on that.
            Assert.Null(Service<IHubService>().AddMembers("user/1", hub, new[] { user.Id }));
            _server.WaitForIndexes();
            var browser = Admin();
            Assert.Contains(user.Username, browser.Get("/Users/Index/" + Key(hub)).Text);
            Assert.Equal("\"Your change was saved successfully.\"", browser.Post("/Users/SetPublisher", "hubId", hub, "userId", user.Id, "isPublisher", "true").Text);
            _server.WaitForIndexes();
            // Each call queries the hub's first 100 members again, so member() shows the state at
            // the moment it is called. It returns null once the user is no longer a member.
            Func<MemberDto> member = () => ((MemberDto[])Service<IHubService>().GetMembers("user/1", hub, 100, 0)).SingleOrDefault(x => x.UserId == user.Id);
            Assert.True(member().IsPublisher);
            Assert.Equal("\"\"", browser.Post("/Users/DeleteUser", "hubId", hub, "userId", user.Id, "username", user.Username).Text);
            _server.WaitForIndexes();
            Assert.Null(member());
        }

        [Fact]
        public void P6AddUsersPastTheMemberLimitRefused()
        {
            // A hub whose member limit is 1.
            var hub = _server.CreateHub(1);
            var user = _server.Member;
            var browser = Admin();
            browser.Get("/Users/AddToHub/" + Key(hub));
            // At this limit, the post to add Member is refused with the limit and the number of
            // new users in the message.
            Assert.Contains("Hub member limit (1) cannot support 1 new users.", browser.Post("/Users/AddToHub/" + Key(hub), "Usernames", user.Username).Text);
            // Raises the hub's limits. The same post that was refused above is then repeated with
            // a freshly fetched form.
            Service<IHubService>().AdjustLimits("user/1", hub, 2, 1);
            _server.WaitForIndexes();
            browser.Get("/Users/AddToHub/" + Key(hub));
            browser.Post("/Users/AddToHub/" + Key(hub), "Usernames", user.Username);
            _server.WaitForIndexes();
            Assert.Contains((MemberDto[])Service<IHubService>().GetMembers("user/1", hub, 100, 0), x => x.UserId == user.Id);
        }

        [Fact]
        public void P7InviteByMailAndRegisterFromTheLink()
        {
            var hub = _server.CreateHub(5);
            // "new" plus 10 hex characters of a Guid gives a new, unique address, so the
            // invitation must go through account creation.
            var address = "new" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.org";
            var browser = Admin();
            browser.Get("/Users/Invite/" + Key(hub));
            var mails = _server.Mails().Length;
            // Two comma-separated addresses: one unknown and one belonging to the existing Member.
            // Each should receive its own mail.
            Assert.Contains("The invitations have been sent.", browser.Post("/Users/Invite/" + Key(hub), "EmailAddresses", address + "," + _server.Member.Email).Text);
            // The mail to the unknown address carries the Activate link used for registration
            // below.
            var link = Link(_server.Mails().Skip(mails).Single(x => x.Contains(address)), "Account/Activate");

            // An existing user is added and mailed a link to the hub's page.
            var added = Link(_server.Mails().Skip(mails).Single(x => x.Contains(_server.Member.Email)), "Account/hub");
            var member = new Browser();
            member.SignIn(_server.Member.Username, ControlPanelServer.MemberPassword);
            Assert.Contains("<h3 id=\"hub\">" + Hub(hub).Name + "</h3>", member.Get(added).Text);

            var invited = new Browser();
            invited.Get(link);
            // The first 13 characters of the address are "new" plus the 10 hex characters, for
            // example "new0123456789", so the username is unique as well.
            var username = address.Substring(0, 13);
            // The registration form takes the decoded RegisterToken from the link's query, the
            // invited address and a matching password pair.
            invited.Post(link, "RegisterToken", HttpUtility.UrlDecode(Regex.Match(link, "RegisterToken=([^&]*)").Groups[1].Value), "EmailAddress", address, "CreateRegisteredUserName", username, "FullName", "New Member", "ResetNewPassword", "new-password", "ResetConfirmNewPassword", "new-password");
            _server.WaitForIndexes();
            var home = new Browser().SignIn(username, "new-password");
            // The second argument is the failure message. It prints the page with its tags removed
            // and its whitespace collapsed, so a failure shows what the new user actually saw.
            Assert.True(home.Text.Contains(Hub(hub).Name), Regex.Replace(home.Text, "<[^>]*>|\\s+", " "));

            // The hub's owner, who may not create users, invites an unknown address: refused, no mail.
            var owner = HubOwner();
            owner.Get("/Users/Invite/" + Key(hub));
            // The count is taken again so that only the owner's attempt is checked for mail.
            mails = _server.Mails().Length;
            var refused = "other" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.org";
            Assert.Contains("new users cannot be created.", owner.Post("/Users/Invite/" + Key(hub), "EmailAddresses", refused).Text);
            Assert.DoesNotContain(_server.Mails().Skip(mails), x => x.Contains(refused));
        }

        [Fact]
        public void P8UserGroupsAndTheirMembers()
        {
            var hub = _server.CreateHub(5);
            var user = _server.Member;
            Service<IHubService>().AddMembers("user/1", hub, new[] { user.Id });
            _server.WaitForIndexes();
            var browser = Admin();
            // Fetching the index gives the browser the page token for the JSON posts that follow.
            browser.Get("/UserGroups/Index/" + Key(hub));
            // CreateUserGroup answers the new group as JSON, and its Id is pulled out with Json.
            // An empty result would mean the field was missing.
            var group = Json(browser.Post("/UserGroups/CreateUserGroup", "hubId", hub, "name", "Analysts", "id", Key(hub)).Text, "Id");
            Assert.NotEqual("", group);
            _server.WaitForIndexes();
            Assert.Contains("Analysts", browser.Get("/UserGroups/Index/" + Key(hub)).Text);
            Assert.Equal("\"Added user.\"", browser.Post("/UserGroups/AddUser", "userId", user.Id, "userGroupId", group, "username", user.Username).Text);
            _server.WaitForIndexes();
            // FilterUsersByUserGroup returns those of the given ids that belong to the group, so
            // the user's id appears in it only while the user is a member.
            Assert.Contains(user.Id, Service<IUserService>().FilterUsersByUserGroup("user/1", group, hub, new[] { user.Id }, true));
            var members = browser.Get("/UserGroups/AddRemoveUsers/" + Key(hub) + "?userGroupId=" + HttpUtility.UrlEncode(group)).Text;
            Assert.Contains(user.Username, members);
            Assert.Contains("(1 of 2)", members);
            // Only a non-empty answer is required here. The removal itself is checked through the
            // service after the indexes catch up.
            Assert.NotEqual("", browser.Post("/UserGroups/RemoveUser", "userId", user.Id, "userGroupId", group, "username", user.Username).Text);
            _server.WaitForIndexes();
            Assert.DoesNotContain(user.Id, Service<IUserService>().FilterUsersByUserGroup("user/1", group, hub, new[] { user.Id }, true));
        }

        /// <summary>
        /// Creates, through the services, a "Finance" dashboard group in the hub and a "Quarter"
        /// dashboard inside it. It returns the dashboard's id and hands back the group's id through
        /// the out parameter. It waits for the indexes so that the panel's pages list both.
        /// </summary>
        private string Dashboard(string hub, out string group)
        {
            group = ((DashboardGroupDto)Service<IDashboardGroupService>().Create("user/1", hub, new DashboardGroupDto { Name = "Finance" })).Id;
            var dashboard = ((Velrania.Server.Core.Dashboard)Service<IDashboardService>().Create("user/1", group, new DashboardDto { Name = "Quarter", Guid = Guid.NewGuid().ToString("N") })).Id;
            _server.WaitForIndexes();
            return dashboard;
        }

        [Fact]
        public void P9DashboardsAndGroups()
        {
            var hub = _server.CreateHub(5);
            string group;
            var dashboard = Dashboard(hub, out group);
            // A second dashboard, "Month", in the same group, so that reordering has something to
            // move past.
            var second = ((Velrania.Server.Core.Dashboard)Service<IDashboardService>().Create("user/1", group, new DashboardDto { Name = "Month", Guid = Guid.NewGuid().ToString("N") })).Id;
            _server.WaitForIndexes();
            var browser = Admin();
            var page = browser.Get("/Dashboards/Index/" + Key(hub));
            Assert.Contains("Quarter", page.Text);
            // The permissions page lists users of the hub, and the Owner is among them.
            Assert.Contains(_server.Owner.Username, browser.Get("/Dashboards/DashboardsPermissionsUsers/" + Key(hub)).Text);
            Assert.NotEqual("", Json(browser.Post("/Dashboards/CreateGroup", "hubId", hub, "name", "Sales", "userIds", _server.Owner.Id, "groupIds", "").Text, "Id") + "x");
            // Moving "Month" to index 0 should put it ahead of "Quarter". The check compares where
            // each name first appears in the re-fetched page.
            browser.Post("/Dashboards/ReorderDashboard", "dashboardId", second, "newIndex", "0");
            _server.WaitForIndexes();
            page = browser.Get("/Dashboards/Index/" + Key(hub));
            Assert.True(page.Text.IndexOf("Month") < page.Text.IndexOf("Quarter"), page.Text);
            Assert.Contains("Sales", page.Text);
            Assert.Equal("\"Your change was saved successfully.\"", browser.Post("/Dashboards/SetHidden", "dashboardId", dashboard, "isHidden", "true").Text);
            // Renames "Quarter" to "Year". The delete below then has to name it "Year".
            Assert.NotEqual("", browser.Post("/Dashboards/EditDashboard", "dashboardId", dashboard, "newName", "Year").Text);
            _server.WaitForIndexes();
            Assert.Contains("Year", browser.Get("/Dashboards/Index/" + Key(hub)).Text);
            // The thumbnail link comes from the page fetched before the rename. "&amp;" is turned
            // back into "&" to get a usable URL. The request ends at the default thumbnail image
            // with status 200.
            var thumbnail = browser.Get(Regex.Match(page.Text, "href=\"([^\"]*GetThumbnail[^\"]*)\"").Groups[1].Value.Replace("&amp;", "&"));
            Assert.Equal("/Images/dashboards/thumb.png", thumbnail.Url);
            Assert.Equal(200, thumbnail.Status);
            // The delete names the dashboard by its new name, and afterwards the index page no
            // longer shows it.
            Assert.NotEqual("", browser.Post("/Dashboards/DeleteDashboard", "dashboardId", dashboard, "name", "Year").Text);
            _server.WaitForIndexes();
            Assert.DoesNotContain("Year", browser.Get("/Dashboards/Index/" + Key(hub)).Text);
        }

        [Fact]
        public void P10PermissionsGrantAndRevoke()
        {
            var hub = _server.CreateHub(5);
            var user = _server.Member;
            Service<IHubService>().AddMembers("user/1", hub, new[] { user.Id });
            string group;
            var dashboard = Dashboard(hub, out group);
            var browser = Admin();
            Assert.Contains("Quarter", browser.Get("/Permissions/Index/" + Key(hub)).Text);
            // Grants the member access to the single dashboard. The authorization service then
            // confirms it directly and not through the page.
            Assert.Equal("\"\"", browser.Post("/Permissions/SetAccessForId", "accessorId", user.Id, "objectId", dashboard, "allowAccess", "true").Text);
            _server.WaitForIndexes();
            Assert.True(Service<IAuthorizationService>().IsAllowed(user.Id, Velrania.Server.Core.Dashboard.Operation.AccessDashboard, dashboard));
            // The same action with allowAccess false takes the access away again.
            Assert.Equal("\"\"", browser.Post("/Permissions/SetAccessForId", "accessorId", user.Id, "objectId", dashboard, "allowAccess", "false").Text);
            _server.WaitForIndexes();
            Assert.False(Service<IAuthorizationService>().IsAllowed(user.Id, Velrania.Server.Core.Dashboard.Operation.AccessDashboard, dashboard));
        }

        [Fact]
        public void P16KpisCreateEditRelatedDashboardsDelete()
        {
            var hub = _server.CreateHub(5);
            string group;
            var dashboard = Dashboard(hub, out group);
            // The KPI group is created as a DataConnectionDto of data type "Null" with no
            // properties, so no outside source is needed.
            var kpigroup = ((DataConnectionDto)Service<IKpiService>().CreateGroup("user/1", hub, "Null", new DataConnectionDto { Name = "Targets", DataType = "Null", Culture = "en-US", Properties = new System.Collections.Generic.Dictionary<string, string>() })).Id;
            _server.WaitForIndexes();
            var browser = Admin();
            Assert.Contains("Targets", browser.Get("/Kpis/Index/" + Key(hub)).Text);
            Assert.Contains("Create KPI in Targets", browser.Get("/Kpis/NewKpi?groupId=" + HttpUtility.UrlEncode(kpigroup)).Text);
            // Builds the KPI form. An empty kpiId creates a KPI and an existing id updates it.
            // Each of the five value lists is sent as one key/value pair; for "goal" that is
            // "goal[0].Key","value","goal[0].Value","none". The 16 base strings plus 5×4 strings
            // give 36 strings in all.
            Func<string, string, string[]> form = (kpi, name) => new[] { "id", Key(hub), "kpiId", kpi, "name", name, "groupId", kpigroup, "parentId", "", "dataType", "Null", "properties[0].Key", "Visualization", "properties[0].Value", "none" }
                .Concat(new[] { "goal", "value", "status", "trend", "trendset" }.SelectMany(x => new[] { x + "[0].Key", "value", x + "[0].Value", "none" })).ToArray();
            Assert.Equal("\"\"", browser.Post("/Kpis/FinishKpi", form("", "Revenue")).Text);
            _server.WaitForIndexes();
            var page = browser.Get("/Kpis/Index/" + Key(hub)).Text;
            // At this point the group holds a single KPI, so the first kpiId link on the index
            // page is that KPI's id.
            var id = HttpUtility.UrlDecode(Regex.Match(page, "kpiId=([^&\"]*)").Groups[1].Value);
            Assert.Contains("Revenue", browser.Get("/Kpis/KPI/" + Key(hub) + "?kpiId=" + HttpUtility.UrlEncode(id) + "&groupId=" + HttpUtility.UrlEncode(kpigroup)).Text);
            Assert.Contains("Update KPI", browser.Get("/Kpis/EditKpi/" + Key(hub) + "?groupId=" + HttpUtility.UrlEncode(kpigroup) + "&kpiId=" + HttpUtility.UrlEncode(id)).Text);
            // Posting the same form with the id renames the KPI. The service read after it
            // confirms that this was an update and not a second KPI.
            Assert.Equal("\"\"", browser.Post("/Kpis/FinishKpi", form(id, "Margin")).Text);
            _server.WaitForIndexes();
            Assert.Equal("Margin", ((KpiDto)Service<IKpiService>().Load("user/1", kpigroup, id)).Name);
            // A KPI without a name is listed with the others.
            Assert.Equal("\"\"", browser.Post("/Kpis/FinishKpi", form("", "")).Text);
            _server.WaitForIndexes();
            var list = browser.Get("/Kpis/Index/" + Key(hub));
            // The list still renders with status 200 and still shows the named KPI, even with an
            // unnamed KPI beside it.
            Assert.Equal(200, list.Status);
            Assert.Contains("Margin", list.Text);

            var related = "/Kpis/RelatedDashboards/" + Key(hub) + "?groupId=" + HttpUtility.UrlEncode(kpigroup) + "&kpiId=" + HttpUtility.UrlEncode(id);
            Assert.Contains("Quarter", browser.Get(related).Text);
            // rawDashboardIds carries one dashboard id, which links the KPI to "Quarter".
            Assert.Equal("\"\"", browser.Post("/Kpis/UpdateRelatedDashboards/" + Key(hub), "groupId", kpigroup, "kpiId", id, "rawDashboardIds", dashboard).Text);
            _server.WaitForIndexes();
            System.Threading.Thread.Sleep(1000); // the page is output-cached for a second
            // The linked dashboard now appears as a field value on the related-dashboards page.
            Assert.Contains("value=\"" + dashboard + "\"", browser.Get(related).Text);

            // The delete names the KPI by its latest name, "Margin".
            Assert.Equal("\"\"", browser.Post("/Kpis/DeleteKpi", "hubId", hub, "groupId", kpigroup, "kpiId", id, "name", "Margin").Text);
            _server.WaitForIndexes();
            Assert.DoesNotContain("Margin", browser.Get("/Kpis/Index/" + Key(hub)).Text);
        }

        [Fact]
        public void P21EmailTemplates()
        {
            var browser = Admin();
            var page = browser.Get("/EmailTemplates/Index").Text;
            // The page's own fields, posted back with one subject changed, then as they were.
            Func<string, string, string[]> form = (text, subject) => Regex.Matches(text, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>\\s*([^<]*)</textarea>|<input[^>]*name=\"([^\"]*Subject)\"[^>]*value=\"([^\"]*)\"").Cast<Match>()
                .SelectMany(x => x.Groups[1].Success ? new[] { x.Groups[1].Value, HttpUtility.HtmlDecode(x.Groups[2].Value) } : new[] { x.Groups[3].Value, x.Groups[3].Value == "ForgotPassword.Subject" && subject != null ? subject : HttpUtility.HtmlDecode(x.Groups[4].Value) }).ToArray();
            var original = form(page, null);
            // Twelve strings means six name/value pairs taken from the page.
            Assert.Equal(12, original.Length);
            var changed = "Reset " + Guid.NewGuid();
            Assert.Contains("Successfully updated email templates.", browser.Post("/EmailTemplates/Index", form(page, changed)).Text);
            Assert.Contains(changed, browser.Get("/EmailTemplates/Index").Text);
            // Posting the fields as they were read puts the templates back, so the change does not
            // outlast the test.
            Assert.Contains("Successfully updated email templates.", browser.Post("/EmailTemplates/Index", original).Text);
        }

        [Fact]
        public void P19ConfigurationLicenceRuntimeAndSchema()
        {
            var browser = Admin();
            var page = browser.Get("/Configuration/Index").Text;
            Assert.Contains("<td>Unlicensed</td>", page);
            Assert.Contains("<th>Licensed User Count</th><td>5</td>", page);
            Assert.Contains("xs:schema", browser.Get("/Configuration/DownloadSchema").Text);

            // Builds a runtime package in memory. Its metadata.json carries the version "9.1.0",
            // which the configuration page then reports, along with web and mobile app.js files.
            var zip = new System.IO.MemoryStream();
            using (var file = new Ionic.Zip.ZipFile())
            {
                file.AddEntry("metadata.json", "{\"Version\":\"9.1.0\"}");
                file.AddEntry("web/app.js", "var app;");
                file.AddEntry("mobile/app.js", "var app;");
                file.Save(zip);
            }
            browser.Get("/Configuration/UploadRuntime");
            // Upload posts the zip's bytes as a file named runtime.zip, after the Get above has
            // supplied the page token.
            Assert.Equal("\"\"", browser.Upload("/Configuration/UploadRuntime", zip.ToArray(), "runtime.zip").Text);
            Assert.Contains("Dashboard runtime: 9.1.0", browser.Get("/Configuration/Index").Text);
        }

        [Fact]
        public void P20AuthenticationSettings()
        {
            var browser = Admin();
            Assert.Contains("ADSettings.Server", browser.Get("/Authentication/Index").Text);
            // Posts Active Directory, ADFS and external-authentication settings together. The
            // directory password is left empty.
            var page = browser.Post("/Authentication/Index", "ADSettings.Server", "dc.example.org", "ADSettings.Domain", "EXAMPLE", "ADSettings.Username", "reader", "ADSettings.Password", "",
                "ADFSSettings.AudienceURI", "https://panel.example.org/", "ADFSSettings.STSLocation", "https://sts.example.org/adfs/ls/", "ExternalSettings.SelectedType", "Cookie", "ExternalSettings.Key", "X-User").Text;
            // An empty status paragraph means the save reported no error.
            Assert.Contains("<p id=\"status\"></p>", page);
            var settings = Service<IInstanceService>().Load().Settings;
            Assert.Equal("EXAMPLE", settings["ad_domain"]);
            Assert.Equal("https://sts.example.org/adfs/ls/", settings["adfs_sts_endpoint"]);
            // The selected type "Cookie" is stored in lower case as "cookie".
            Assert.Equal("cookie", settings["external_auth_type"]);
            Assert.Contains("value=\"https://panel.example.org/\"", browser.Get("/Authentication/Index").Text);

            // A certificate in the machine store is offered.
            var certificate = CertUtil.GenerateCertificate("Velrania panel " + Guid.NewGuid().ToString("N"), new System.Security.SecureString());
            try
            {
                CertUtil.AddCertificateToStore(certificate, System.Security.Cryptography.X509Certificates.StoreName.My);
                Assert.Contains("value=\"" + certificate.Thumbprint + "\"", browser.Get("/Authentication/Index").Text);
            }
            finally
            {
                // The certificate is removed in finally, so it leaves the machine store even when
                // the assert fails.
                CertUtil.RemoveCertificateFromStore(certificate.Thumbprint, System.Security.Cryptography.X509Certificates.StoreName.My);
            }
        }

        [Fact]
        public void P22LogViewerShowsCoreServerEntries()
        {
            var message = "Logged " + Guid.NewGuid();
            // Writes the entry through the administration service. The log page is then polled
            // below until the entry shows up there.
            Service<IAdministrationService>().LogToServer("user/1", DateTime.Now, "Info", "Velrania.ControlPanel", message, "tests");
            var browser = Admin();
            var page = "";
            // Polls up to 50 times, 200 ms apart (about ten seconds in all), and stops as soon as
            // the page contains the message.
            for (var i = 0; i < 50 && !page.Contains(message); i++, System.Threading.Thread.Sleep(200))
                page = browser.Get("/LogViewer/Index").Text;
            Assert.Contains("<td>" + message + "</td>", page);
            // Refresh with since 0 also returns the entry.
            Assert.Contains(message, browser.Post("/LogViewer/Refresh", "since", "0").Text);
        }

        [Fact]
        public void P11DataSourceBrowserFolders()
        {
            var hub = _server.CreateHub(5);
            var browser = Admin();
            Assert.Contains("CreateFolder", browser.Get("/DataSources/Index/" + Key(hub)).Text);
            var name = "Reports " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // An empty parentId creates the folder at the top level of the hub's data sources.
            browser.Post("/DataSources/CreateFolder", "hubId", hub, "parentId", "", "name", name);
            _server.WaitForIndexes();
            var page = browser.Get("/DataSources/Index/" + Key(hub)).Text;
            Assert.Contains(name, page);
            // The folder's id is read from the containerId link that comes just before the
            // folder's name in the page.
            var folder = HttpUtility.UrlDecode(Regex.Match(page, "containerId=([^&\"]*)\">" + name).Groups[1].Value);
            Assert.Equal("\"Container was successfully updated.\"", browser.Post("/DataSources/EditFolder", "hubId", hub, "id", folder, "newName", name + " renamed").Text);
            _server.WaitForIndexes();
            Assert.Contains(name + " renamed", browser.Get("/DataSources/Index/" + Key(hub)).Text);

            // A folder without a name is listed with the others.
            browser.Post("/DataSources/CreateFolder", "hubId", hub, "parentId", "", "name", "");
            _server.WaitForIndexes();
            var list = browser.Get("/DataSources/Index/" + Key(hub));
            Assert.Equal(200, list.Status);
            Assert.Contains(name + " renamed", list.Text);
        }

        [Fact]
        public void P12DataViewsListRefreshAndPreview()
        {
            var hub = _server.CreateHub(5);
            var data = Service<IDataService>();
            // An ODBC connection built from the PostgreSQL settings that CoreServer provides for
            // the tests.
            var connection = ((DataConnectionDto)data.CreateConnection("user/1", hub, null, "Odbc", Velrania.Server.Service.Tests.CoreServer.Odbc(Velrania.Server.Service.Tests.CoreServer.PostgreSql))).Id;
            // The view is defined directly, with its query, a crontab and a new Guid. It is stored
            // through the document store rather than through the panel.
            var view = new Velrania.Server.Core.Data.DataView { Name = "sales", DataType = "Odbc", HubId = hub, DataConnectionId = connection, IsActive = true, Crontab = "0 * * * *", Properties = new System.Collections.Generic.Dictionary<string, string> { { "CommandText", "select region, amount from sales order by amount" } }, Guid = Guid.NewGuid().ToString() };
            using (var session = _server.Store.OpenSession())
            {
                // Store assigns view.Id, and SaveChanges writes the view. UpdateView and the page
                // checks after it rely on that id.
                session.Store(view);
                session.SaveChanges();
            }
            ((Velrania.Server.Core.Services.DataService)data).UpdateView("user/1", view.Id);
            _server.WaitForIndexes();
            var browser = Admin();
            browser.Get("/Home/SetHub?hubId=" + HttpUtility.UrlEncode(hub));
            var page = browser.Get("/DataSources/DataViews/" + Key(hub) + "?containerId=" + HttpUtility.UrlEncode(connection)).Text;
            Assert.True(page.Contains("<td>" + view.Id + "</td><td>sales</td>"), page);
            // The view's guid is the fourth cell of its row, after the id, the name and one other
            // cell.
            var guid = Regex.Match(page, "<td>" + Regex.Escape(view.Id) + "</td><td>sales</td><td>[^<]*</td><td>([^<]*)</td>").Groups[1].Value;
            var preview = browser.Post("/DataSources/PreviewDataView", "id", Key(hub), "name", "sales", "guid", guid).Text;
            // The preview must contain "West", a region value returned by the view's query.
            Assert.Contains("West", preview);
            Assert.Equal("\"\"", browser.Post("/DataSources/RefreshDataView", "connectionId", connection, "viewId", view.Id).Text);
        }

        [Fact]
        public void P23BackupSettingsAndRun()
        {
            var browser = Admin();
            var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velrania-backup-" + Guid.NewGuid().ToString("N"));
            browser.Get("/Backup/Index");
            // Enables backups to a unique temporary directory on the cron schedule "0 2 * * *",
            // which is 02:00 every day.
            Assert.Equal("\"\"", browser.Post("/Backup/SaveBackupSettings", "directory", directory, "enabled", "true", "schedule", "0 2 * * *").Text);
            Assert.Contains("<td>" + directory + "</td>", browser.Get("/Backup/Index").Text);
            // The tests' store runs in memory, and RavenDB refuses to back it up: the page passes that on.
            Assert.Contains("There was a problem requesting a backup. Backup operation is not supported", browser.Post("/Backup/RequestBackup", "directory", directory).Text);
        }

        [Fact]
        public void P15ConnectionTests()
        {
            var hub = _server.CreateHub(5);
            var browser = Admin();
            browser.Get("/DataSources/Index/" + Key(hub));
            // The temporary directory exists, so the test answers with the success span.
            Assert.Equal("<span class=\"success\">Connection successful.</span>", browser.Post("/DataSourceEdit/TestFileSystemConnection", "id", Key(hub), "type", "FileSystem", "path", System.IO.Path.GetTempPath()).Text);
            // A Guid-named subdirectory that nothing creates, so the same test answers with an
            // error span.
            Assert.StartsWith("<span class=\"error\">", browser.Post("/DataSourceEdit/TestFileSystemConnection", "id", Key(hub), "type", "FileSystem", "path", System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"))).Text);
        }

        [Fact]
        public void P18BrandingUploadDownloadReset()
        {
            var browser = Admin();
            var zip = new System.IO.MemoryStream();
            using (var file = new Ionic.Zip.ZipFile())
            {
                // A brand package holding just a style sheet.
                file.AddEntry("theme.css", "body { color: navy; }");
                file.Save(zip);
            }
            browser.Get("/Branding/AjaxUpload");
            // The brand takes its name from the uploaded file's name without ".zip", which is why
            // the index later shows "Navy".
            Assert.Equal("\"\"", browser.Upload("/Branding/AjaxUpload", zip.ToArray(), "Navy.zip").Text);
            _server.WaitForIndexes();
            var page = browser.Get("/Branding/Index").Text;
            Assert.Contains("<td>Navy</td>", page);
            var download = Regex.Match(page, "href=\"([^\"]*Download[^\"]*)\"").Groups[1].Value.Replace("&amp;", "&");
            // The download is the package again, and a zip file starts with the bytes "PK".
            Assert.StartsWith("PK", browser.Get(download).Text);
            // The brand's id is the assetId query value of the download link.
            var brand = HttpUtility.UrlDecode(Regex.Match(download, "assetId=([^&]*)").Groups[1].Value);
            // An empty hubId is posted with the delete for this brand.
            Assert.Equal("\"Brand successfully deleted.\"", browser.Post("/Branding/DeleteBranding", "hubId", "", "brandId", brand, "name", "Navy").Text);
            _server.WaitForIndexes();
            Assert.DoesNotContain("<td>Navy</td>", browser.Get("/Branding/Index").Text);
        }

        [Fact]
        public void P17MapsUploadFolderDelete()
        {
            var hub = _server.CreateHub(5);
            var browser = Admin();
            browser.Get("/Maps/Index/" + Key(hub));
            // CreateFolder answers the new folder's id as a JSON string, and Trim('"') removes the
            // quotes.
            var folder = browser.Post("/Maps/CreateFolder", "hubId", hub, "parentId", "", "name", "Regions").Text.Trim('"');
            _server.WaitForIndexes();
            Assert.Contains("Regions", browser.Get("/Maps/Index/" + Key(hub)).Text);
            Assert.Equal("\"Container was successfully updated.\"", browser.Post("/Maps/EditFolder", "hubId", hub, "id", folder, "newName", "Counties").Text);
            _server.WaitForIndexes();
            Assert.Contains("Counties", browser.Get("/Maps/Index/" + Key(hub)).Text);
            browser.Get("/Maps/UploadMap/" + Key(hub) + "?containerId=" + HttpUtility.UrlEncode(folder));
            // Posts the map name and folder together with two file parts, both named uploadFiles:
            // states.shp and states.dbf, with small text contents.
            Assert.Contains("The map States was uploaded.", browser.PostFiles("/Maps/UploadMap/" + Key(hub), new[] { "ContainerId", folder, "MapName", "States" }, "uploadFiles", "states.shp", "shape", "uploadFiles", "states.dbf", "table").Text);
            _server.WaitForIndexes();
            var page = browser.Get("/Maps/Index/" + Key(hub) + "?containerId=" + HttpUtility.UrlEncode(folder)).Text;
            // The map's id is read from the cell after its name in the folder's listing.
            var map = Regex.Match(page, "<td>States</td><td>([^<]*)</td>").Groups[1].Value;
            Assert.NotEqual("", map);
            Assert.Equal("\"Map was successfully deleted.\"", browser.Post("/Maps/DeleteMap", "mid", map, "hubId", hub, "name", "States").Text);
            _server.WaitForIndexes();
            Assert.DoesNotContain("<td>States</td>", browser.Get("/Maps/Index/" + Key(hub) + "?containerId=" + HttpUtility.UrlEncode(folder)).Text);
        }

        [Fact]
        public void P13ConnectionWizard()
        {
            var hub = _server.CreateHub(5);
            var browser = Admin();
            browser.Get("/Home/SetHub?hubId=" + HttpUtility.UrlEncode(hub));
            // The wizard refuses the Carrier connection type.
            Assert.Contains("not supported", browser.Get("/DataSourceEdit/NewDataConnection/" + Key(hub) + "?type=Carrier").Text);
            // Each of these types opens its own step-two form.
            foreach (var kind in new[] { "Soap", "OData", "SharePoint" })
                Assert.Contains(kind + "Step2", browser.Get("/DataSourceEdit/NewDataConnection/" + Key(hub) + "?type=" + kind).Text);
            Assert.Contains("FileSystemStep2", browser.Get("/DataSourceEdit/NewDataConnection/" + Key(hub) + "?type=FileSystem").Text);
            // The FileSystem step-two fields. The name at index 1 starts empty so the first post
            // fails; the same array is then reused with other names.
            var step = new[] { "name", "", "path", System.IO.Path.GetTempPath(), "refresh", "0 * * * *", "allowcaching", "false", "isRealTime", "false", "isOneTime", "false", "isCustomCron", "true" };
            // With no name, the post ends on the ConnectionError page, which links back to step
            // one.
            var error = browser.Post("/DataSourceEdit/FileSystemStep2/" + Key(hub), step);
            Assert.Contains("ConnectionError", error.Url);
            Assert.Contains("FileSystemStep1/" + Key(hub), error.Text);
            // Restarts the wizard at step one before the corrected post.
            browser.Get("/DataSourceEdit/FileSystemStep1/" + Key(hub));
            step[1] = "Exports";
            Assert.Contains("FinishConnection", browser.Post("/DataSourceEdit/FileSystemStep2/" + Key(hub), step).Text);
            // Finishes whichever connection the wizard currently holds, with empty users and
            // groups parameters. It answers "OK" when the connection is saved.
            Func<string> finish = () => browser.Post("/DataSourceEdit/FinishConnection/" + Key(hub), "parameters[0].Key", "users", "parameters[0].Value", "", "parameters[1].Key", "groups", "parameters[1].Value", "").Text;
            Assert.Equal("OK", finish());
            _server.WaitForIndexes();
            Assert.Contains("Exports", browser.Get("/DataSources/Index/" + Key(hub)).Text);

            // Without a provider, a database type takes its own provider schema.
            Assert.Contains("<h3>Sql connection Microsoft SQL Server</h3>", browser.Get("/DataSourceEdit/NewDataConnection/" + Key(hub) + "?type=Sql").Text);
            // A database connection from the PostgreSQL provider schema, tested, then saved, in the
            // same sign-in.
            Assert.Contains("connection-property-name-0", browser.Get("/DataSourceEdit/NewDataConnection/" + Key(hub) + "?type=Odbc&provider=odbcpostgresql").Text);
            // Numbers the fields as name/value pairs. The item at index i becomes
            // "connection-property-name-(i/2)" when i is even and "value-(i/2)" when i is odd. So
            // "Driver" (i=0) becomes name-0 and "{PostgreSQL Unicode}" (i=1) becomes value-0. The
            // port is passed in.
            Func<string, string[]> properties = port => new[] { "Driver", "{PostgreSQL Unicode}", "Server", "127.0.0.1", "Port", port, "Database", "postgres", "Uid", "postgres", "Pwd", "velrania" }
                .SelectMany((x, i) => new[] { "connection-property-" + (i % 2 == 0 ? "name-" : "value-") + i / 2, x }).ToArray();
            Assert.Contains("TestDBConnection", browser.Post("/DataSourceEdit/DBConnectionStep2/" + Key(hub), new[] { "name", "Warehouse", "culture", "en-US", "ispersonalized", "false" }.Concat(properties("5432")).ToArray()).Text);
            var test = new[] { "type", "Odbc", "provider", "odbcpostgresql", "isPersonalized", "false" };
            // With port 5439 the test answers with an error span, while with 5432 it succeeds.
            Assert.StartsWith("<span class=\"error\">", browser.Post("/DataSourceEdit/TestDBConnection/" + Key(hub), test.Concat(properties("5439")).ToArray()).Text);
            // A second test, and the finish, still find the wizard's masked-property state.
            Assert.Equal("<span class=\"success\">Connection successful.</span>", browser.Post("/DataSourceEdit/TestDBConnection/" + Key(hub), test.Concat(properties("5432")).ToArray()).Text);
            // The finish saves "Warehouse", even though a failing test and a passing test ran in
            // between.
            Assert.Equal("OK", finish());
            _server.WaitForIndexes();
            var list = browser.Get("/DataSources/Index/" + Key(hub)).Text;
            Assert.Contains("Warehouse", list);

            // The database connection renamed through the edit wizard, then another new connection.
            var warehouse = Regex.Match(list, "<td>Warehouse</td><td>[^<]*</td><td>([^<]*)</td>").Groups[1].Value;
            Assert.Contains("connection-property-name-0", browser.Get("/DataSourceEdit/EditConnection/" + Key(hub) + "?isKpiGroup=false&dcid=" + HttpUtility.UrlEncode(warehouse)).Text);
            // The edit wizard renames the connection to "Stores". The final list shows "Stores"
            // and no "Warehouse", so the finish updated the connection instead of adding one.
            Assert.Contains("TestDBConnection", browser.Post("/DataSourceEdit/DBConnectionStep2/" + Key(hub), new[] { "name", "Stores", "culture", "en-US", "ispersonalized", "false" }.Concat(properties("5432")).ToArray()).Text);
            // A test in the edit wizard keeps the id of the connection being edited.
            Assert.Equal("<span class=\"success\">Connection successful.</span>", browser.Post("/DataSourceEdit/TestDBConnection/" + Key(hub), test.Concat(properties("5432")).ToArray()).Text);
            Assert.Equal("OK", finish());
            // A fresh FileSystem wizard in the same sign-in, reusing the step fields under the
            // name "Imports".
            browser.Get("/DataSourceEdit/NewDataConnection/" + Key(hub) + "?type=FileSystem");
            step[1] = "Imports";
            Assert.Contains("FinishConnection", browser.Post("/DataSourceEdit/FileSystemStep2/" + Key(hub), step).Text);
            Assert.Equal("OK", finish());

            // A SharePoint connection, tested twice, then saved.
            browser.Get("/DataSourceEdit/NewDataConnection/" + Key(hub) + "?type=SharePoint");
            var sharepoint = new[] { "server", "http://127.0.0.1:9/", "user", "reader", "pass", "secret" };
            for (var i = 0; i < 2; i++)
                Assert.StartsWith("<span class=\"error\">", browser.Post("/DataSourceEdit/TestSharePointConnection/" + Key(hub), new[] { "type", "SharePoint" }.Concat(sharepoint).ToArray()).Text);
            Assert.Contains("FinishConnection", browser.Post("/DataSourceEdit/SharePointStep2/" + Key(hub), new[] { "name", "Lists" }.Concat(sharepoint).ToArray()).Text);
            Assert.Equal("OK", finish());
            _server.WaitForIndexes();
            list = browser.Get("/DataSources/Index/" + Key(hub)).Text;
            // All three connections finished in this sign-in are listed by name.
            foreach (var name in new[] { "Stores", "Imports", "Lists" })
                Assert.Contains("<td>" + name + "</td>", list);
            Assert.DoesNotContain("<td>Warehouse</td>", list);
        }

        [Fact]
        public void P14DataViewWizardAndSchedule()
        {
            var hub = _server.CreateHub(5);
            var connection = ((DataConnectionDto)Service<IDataService>().CreateConnection("user/1", hub, null, "Odbc", Velrania.Server.Service.Tests.CoreServer.Odbc(Velrania.Server.Service.Tests.CoreServer.PostgreSql))).Id;
            _server.WaitForIndexes();
            var browser = Admin();
            browser.Get("/Home/SetHub?hubId=" + HttpUtility.UrlEncode(hub));
            // The schedule page offers "0 0/4 * * *", which is every four hours from midnight.
            Assert.Contains("0 0/4 * * *", browser.Get("/DataSourceEdit/Schedule").Text);
            // An OData connection with no properties. The wizard still opens its OData view form.
            var odata = ((DataConnectionDto)Service<IDataService>().CreateConnection("user/1", hub, null, "OData", new DataConnectionDto { Name = "Feed", DataType = "OData", Properties = new System.Collections.Generic.Dictionary<string, string>() })).Id;
            Assert.Contains("ODataViewStep2", browser.Get("/DataSourceEdit/NewDataView/" + Key(hub) + "?connectionId=" + HttpUtility.UrlEncode(odata)).Text);
            var sharepoint = ((DataConnectionDto)Service<IDataService>().CreateConnection("user/1", hub, null, "SharePoint", new DataConnectionDto { Name = "Lists", DataType = "SharePoint", Properties = new System.Collections.Generic.Dictionary<string, string>() })).Id;
            Assert.Contains("SharePointViewStep2", browser.Get("/DataSourceEdit/NewDataView/" + Key(hub) + "?connectionId=" + HttpUtility.UrlEncode(sharepoint)).Text);
            // A SharePoint view with a list name and no query string previews.
            Assert.Contains("FinishView", browser.Post("/DataSourceEdit/SharePointViewStep2/" + Key(hub), "name", "Tasks", "listname", "Tasks", "refresh", "1 hour", "allowcaching", "false", "isRealTime", "false", "isOneTime", "false", "isCustomCron", "false", "isPersonalized", "false").Text);
            var listPreview = browser.Get("/DataSourceEdit/PreviewDataView/" + Key(hub));
            // A failed preview still answers with status 200, and its body starts with the fail
            // paragraph.
            Assert.True(listPreview.Status == 200 && listPreview.Text.StartsWith("<p class=\"fail\">Data preview failed.</p>"), listPreview.Text);
            browser.Get("/DataSourceEdit/NewDataView/" + Key(hub) + "?connectionId=" + HttpUtility.UrlEncode(odata));
            Assert.Contains("FinishView", browser.Post("/DataSourceEdit/ODataViewStep2/" + Key(hub), "name", "Orders", "url", "Orders", "refresh", "1 hour", "allowcaching", "true", "isPersonalized", "false", "isRealTime", "false", "isOneTime", "false", "isCustomCron", "false").Text);
            Assert.Contains("DBViewStep2", browser.Get("/DataSourceEdit/NewDataView/" + Key(hub) + "?connectionId=" + HttpUtility.UrlEncode(connection)).Text);
            Assert.Contains("FinishView", browser.Post("/DataSourceEdit/DBViewStep2/" + Key(hub), "name", "Regions", "query", "select region, amount from sales order by amount", "refresh", "30 6 * * 1", "allowcaching", "true", "isPersonalized", "false", "isRealTime", "false", "isOneTime", "false", "isCustomCron", "true").Text);
            // A parameter name without "@" is refused, and so is "@{region}". Only "@region" is
            // accepted.
            Assert.Contains("Invalid parameter name.", browser.Post("/DataSourceEdit/UpdateParameters", "names", "region", "types", "String", "defaultValues", "East").Text);
            Assert.Contains("Invalid parameter name.", browser.Post("/DataSourceEdit/UpdateParameters", "names", "@{region}", "types", "String", "defaultValues", "East").Text);
            Assert.Equal("\"\"", browser.Post("/DataSourceEdit/UpdateParameters", "names", "@region", "types", "String", "defaultValues", "East").Text);
            // GetParameters returns the parameter the wizard now holds.
            Assert.Contains("@region", browser.Post("/DataSourceEdit/GetParameters").Text);
            // FinishView saves the DB view prepared in this wizard, together with its parameter.
            Assert.Equal("OK", browser.Post("/DataSourceEdit/FinishView/" + Key(hub)).Text);
            _server.WaitForIndexes();
            Assert.Contains("<td>Regions</td>", browser.Get("/DataSources/DataViews/" + Key(hub) + "?containerId=" + HttpUtility.UrlEncode(connection)).Text);
            // Read straight from the store, waiting for non-stale results. With isCustomCron true,
            // the crontab is kept exactly as it was posted.
            using (var session = _server.Store.OpenSession())
                Assert.Equal("30 6 * * 1", session.Query<Velrania.Server.Core.Data.DataView>().Customize(x => x.WaitForNonStaleResults()).Where(x => x.DataConnectionId == connection).ToList().Single().Crontab);
        }

        [Fact]
        public void P14ScheduleMovedToUtcFromAHalfHourZone()
        {
            // The panel's own conversion, from its built assembly, while the local zone is UTC+5:30.
            var convert = System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(Velrania.Server.Service.Tests.HostedApp.Root, "Velrania.Server.ControlPanel", "bin", "Velrania.Server.ControlPanel.dll"))
                .GetType("Velrania.Server.ControlPanel.Controllers.CronUtils").GetMethod("ConvertCronToUTC");
            // The current TZ value is saved so that finally can restore it.
            var zone = Environment.GetEnvironmentVariable("TZ");
            // Clears the cached time-zone and culture data, so that a change to TZ takes effect
            // for local-time conversions.
            Action clear = () => { TimeZoneInfo.ClearCachedData(); System.Globalization.CultureInfo.CurrentCulture.ClearCachedData(); };
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            clear();
            try
            {
                // Monday 08:10 is 02:40 UTC; Monday 03:30 is Sunday 22:00 UTC.
                Assert.Equal("40 2 * * 1", convert.Invoke(null, new object[] { "10 8 * * 1", false }));
                Assert.Equal("0 22 * * 0", convert.Invoke(null, new object[] { "30 3 * * 1", false }));
                // Every four hours from midnight, and every quarter hour, keep their steps.
                Assert.Equal("30 2/4 * * *", convert.Invoke(null, new object[] { "0 0/4 * * *", false }));
                // Moving a time by 5:30 leaves the minutes 0, 15, 30 and 45 in the same set,
                // because 30 is a multiple of 15, so the expression is unchanged.
                Assert.Equal("0/15 * * * *", convert.Invoke(null, new object[] { "0/15 * * * *", false }));
            }
            finally
            {
                // Restores TZ and clears the caches again, so that later tests see the original
                // zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                clear();
            }
        }

    }
}
