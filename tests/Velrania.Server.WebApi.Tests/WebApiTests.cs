/*
 * Exercises both API route groups over real HTTP through the fixture's WebApp client, mostly
 * asserting on parsed JSON answers. Every test reads from one WebApiServer collection fixture,
 * which holds the seeded hub, group, dashboard, KPI and user ids, the document store, the Autofac
 * container and a default sign-in token. Some tests first change data through container services
 * or the store and then check that the routes see it. Those that add indexed data call
 * WaitForIndexes before listing. Those that replace a shared attachment or install certificates
 * restore or remove them in finally blocks, so later tests still find the seeded state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Autofac;
using Newtonsoft.Json.Linq;
using Velrania.Server.Core;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Xunit;

namespace Velrania.Server.WebApi.Tests
{
    // Each route group over HTTP, as the mobile and web clients call it, against the app under
    // xsp4 and the data the core services made.
    [Collection("web api")]
    public class WebApiTests
    {
        /// <summary>
        /// The collection fixture, shared by every test in the "web api" collection; all cross-test
        /// state lives here, not in this class.
        /// </summary>
        private readonly WebApiServer _server;
        /// <summary>
        /// The app client that every request in this class goes through, except the cached-app
        /// test, which starts its own.
        /// </summary>
        private readonly WebApp _api;

        /// <summary>
        /// xUnit builds a new instance for each test and passes in the same collection fixture, so
        /// these fields carry nothing from one test to the next.
        /// </summary>
        public WebApiTests(WebApiServer server)
        {
            _server = server;
            _api = server.Api;
        }

        /// <summary>
        /// Sends with the fixture's token unless one is given. A form string becomes a UTF-8
        /// urlencoded body; without one, neither content type nor body is sent. The assertion
        /// message carries the status and body, so a failing route's error text shows in the test
        /// output. A non-JSON answer makes Parse throw.
        /// </summary>
        private JObject Json(string method, string path, string token = null, string form = null)
        {
            var answer = _api.Send(method, path, token ?? _server.Token(), form == null ? null : "application/x-www-form-urlencoded", form == null ? null : Encoding.UTF8.GetBytes(form));
            Assert.True(answer.Status == 200, answer.Status + " " + answer.Text);
            return JObject.Parse(answer.Text);
        }

        /// <summary>
        /// Builds an HTTP Basic header from "user:password" in UTF-8, base64-encoded; for user "a"
        /// and password "b", "a:b" encodes to "YTpi", giving "Basic YTpi".
        /// </summary>
        private static Dictionary<string, string> Basic(string user, string password)
        {
            return new Dictionary<string, string> { { "Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)) } };
        }

        [Fact]
        public void PingAnswersTheVersionOnEachApi()
        {
            // The oldest route is sent with no token at all and answers the bare version as text,
            // trimmed to drop surrounding whitespace; api2 and api3 answer it as the Version field
            // of a JSON object.
            Assert.Equal(200, _api.Send("GET", "/api/ping").Status);
            Assert.Equal("1.0", _api.Send("GET", "/api/ping").Text.Trim());
            Assert.Equal("1.0", (string)Json("GET", "/api2/ping")["Version"]);
            Assert.Equal("1.0", (string)Json("GET", "/api3/ping")["Version"]);
        }

        [Fact]
        public void SignInGivesATokenThatOpensTheTokenRoutes()
        {
            // The api2 sign-in reads credentials from a Basic header on a GET, with no token
            // passed.
            var v2 = _api.Send("GET", "/api2/auth", null, headers: Basic(_server.UserName, WebApiServer.Password));
            var token = (string)JObject.Parse(v2.Text)["Token"];
            Assert.Equal("/api2/manifest", (string)JObject.Parse(v2.Text)["ManifestLocation"]);
            // The api3 sign-in is a POST with an empty body that takes the credentials from the
            // des-username and des-password headers instead.
            var v3 = _api.Send("POST", "/api3/auth", null, "application/x-www-form-urlencoded", new byte[0], new Dictionary<string, string> { { "des-username", _server.UserName }, { "des-password", WebApiServer.Password } });
            Assert.Equal("/api3/manifest", (string)JObject.Parse(v3.Text)["ManifestLocation"]);

            // A token from either generation opens api3 routes, which shows both sign-ins issue
            // the same kind of token.
            Assert.Equal(200, _api.Send("GET", "/api3/auth/keepalive", token).Status);
            Assert.Equal(200, _api.Send("GET", "/api3/auth/keepalive", (string)JObject.Parse(v3.Text)["Token"]).Status);
            // Both an empty token and a random GUID that was never issued are refused with 401.
            Assert.Equal(401, _api.Send("GET", "/api3/auth/keepalive", "").Status);
            Assert.Equal(401, _api.Send("GET", "/api3/manifest", Guid.NewGuid().ToString()).Status);
            // A wrong password is reported inside the JSON body as error code 2001 with no Token.
            // Only the body is checked here, not the status.
            var wrong = JObject.Parse(_api.Send("GET", "/api3/auth", null, headers: Basic(_server.UserName, "wrong")).Text);
            Assert.Equal(2001, (int)wrong["Error"]["Code"]);
            Assert.Null(wrong["Token"]);
        }

        [Fact]
        public void ManifestHoldsTheUsersHubGroupDashboardAndKpis()
        {
            foreach (var api in new[] { "api2", "api3" })
            {
                // Single throws on zero or several matches, so each of these lookups also asserts
                // that the id occurs exactly once in the manifest.
                var hub = Json("GET", "/" + api + "/manifest")["Hubs"].Single(x => (string)x["Id"] == _server.HubId);
                var group = hub["Groups"].Single(x => (string)x["Id"] == _server.GroupId);
                Assert.Contains(group["Dashboards"], x => (string)x["Id"] == _server.DashboardGuid && (string)x["Name"] == "Quarter");
                Assert.Equal("Revenue", (string)hub["KpiGroups"].Single(x => (string)x["Id"] == _server.KpiGroupId)["Items"].Single()["Name"]);
            }
        }

        [Fact]
        public void KpiComesWithItsRelatedDashboards()
        {
            foreach (var api in new[] { "api2", "api3" })
            {
                // The KPI route needs the KPI's own id plus the hub and KPI group it belongs to.
                var kpi = Json("GET", "/" + api + "/kpi?id=" + _server.KpiId + "&hubid=" + _server.HubId + "&groupid=" + _server.KpiGroupId);
                Assert.Equal("Revenue", (string)kpi["Kpi"]["Name"]);
                Assert.Equal(_server.DashboardGuid, (string)kpi["RelatedDashboards"].Single()["Guid"]);
            }
        }

        [Fact]
        public void CommentsArePostedListedAndDeleted()
        {
            // "Looks+good" is form-decoded to "Looks good". The answer already lists the new
            // comment, which gives its id.
            var posted = Json("POST", "/api3/activity", null, "Entity=" + _server.DashboardGuid + "&Comment=Looks+good");
            var id = (string)posted["Items"].Single(x => (string)x["Text"] == "Looks good")["Id"];
            // The activity list is only read after indexing has caught up; before that, the new
            // comment may not be listed yet.
            _server.WaitForIndexes();
            Assert.Contains(Json("GET", "/api2/activity?max=20&entity=" + _server.DashboardGuid)["Items"], x => (string)x["Id"] == id);
            // Deleting through api3 must also remove the comment from the list, which is again
            // read only after indexing.
            Json("DELETE", "/api3/activity?id=" + id);
            _server.WaitForIndexes();
            Assert.DoesNotContain(Json("GET", "/api3/activity?max=20&entity=" + _server.DashboardGuid)["Items"], x => (string)x["Id"] == id);
            // A KPI can take comments too, and the api2 post answers the updated list in the same
            // way.
            Assert.Contains(Json("POST", "/api2/activity", null, "Entity=" + _server.KpiId + "&Comment=On+target")["Items"], x => (string)x["Text"] == "On target");
        }

        [Fact]
        public void AvatarIsThePngStoredWithTheUser()
        {
            foreach (var api in new[] { "api2", "api3" })
            {
                // User ids are stored as "user/N" and the route takes only the part after the
                // prefix; "user/1" becomes "1".
                var avatar = _api.Send("GET", "/" + api + "/user/" + _server.UserId.Replace("user/", "") + "/avatar?size=sm", _server.Token());
                Assert.Equal("image/png", avatar.ContentType);
                Assert.Equal(WebApiServer.Png, avatar.Body);
            }
            // An 8-hex-digit suffix keeps the name apart from users that other tests or earlier
            // runs created.
            var name = "avatar" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Both stream factories hand the same PNG, so whichever size each one stores, both
            // sizes must answer it.
            var created = _server.Container.Resolve<IUserService>().Create("user/1", new Velrania.Server.Core.Dto.UserDto { Username = name, Email = name + "@example.org", Name = "A Vatar" }, true, () => new MemoryStream(WebApiServer.Png), () => new MemoryStream(WebApiServer.Png));
            // Create returns an object; when it is not a UserDto, its text is shown in the failure
            // message.
            Assert.True(created is Velrania.Server.Core.Dto.UserDto, Convert.ToString(created));
            var user = (Velrania.Server.Core.Dto.UserDto)created;
            // A token is issued directly for the new user, without a sign-in round trip.
            var token = _server.Container.Resolve<IAuthenticationTokenService>().Generate(name);
            foreach (var size in new[] { "sm", "lg" })
                Assert.Equal(WebApiServer.Png, _api.Send("GET", "/api3/user/" + user.Id.Replace("user/", "") + "/avatar?size=" + size, token).Body);
        }

        // A posted dashboard (multipart: its JSON in "dto", files named type:name:key) is stored
        // with its definition and assets, served through the asset routes, and deleted.
        [Fact]
        public void PostedDashboardKeepsItsDefinitionAndAssetsUntilDeleted()
        {
            // The "N" format is 32 hex digits without dashes. Putting it in the boundary makes
            // that delimiter very unlikely to occur inside the JSON or the PNG bytes.
            var guid = Guid.NewGuid().ToString("N");
            var boundary = "----velrania" + guid;
            var dto = new JObject { { "Guid", guid }, { "Hub", _server.HubId }, { "Group", _server.GroupId }, { "Name", "Posted" }, { "Definition", "<Dashboard />" } };
            var body = new MemoryStream();
            // Each part is opened by "--" plus the boundary, and its headers end with a blank line
            // (CRLF CRLF). The file part's filename carries type "image", name "logo" and key
            // "logo.png".
            var head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"dto\"\r\n\r\n" + dto.ToString(Newtonsoft.Json.Formatting.None) + "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"image:logo:logo.png\"\r\nContent-Type: image/png\r\n\r\n");
            body.Write(head, 0, head.Length);
            body.Write(WebApiServer.Png, 0, WebApiServer.Png.Length);
            // The closing delimiter is the boundary followed by "--". Without it, the body is not
            // a complete multipart message.
            var tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            body.Write(tail, 0, tail.Length);
            var posted = _api.Send("POST", "/api3/dashboard", _server.Token(), "multipart/form-data; boundary=" + boundary, body.ToArray());
            Assert.Equal("Posted", (string)JObject.Parse(posted.Text)["Dashboard"]["Name"]);

            Assert.Equal("Posted", (string)Json("GET", "/api3/dashboard?guid=" + guid)["Dashboard"]["Name"]);
            Assert.Equal("<Dashboard />", (string)Json("GET", "/api3/dashboard/definition?guid=" + guid)["Definition"]);
            Assert.Equal("<Dashboard />", (string)Json("GET", "/api2/dashboard/definition?guid=" + guid)["Definition"]);
            // Single also asserts that the upload stored exactly one asset.
            var asset = Json("GET", "/api3/dashboard/assets?guid=" + guid)["Items"].Single();
            Assert.Equal("logo", (string)asset["Name"]);
            Assert.Single(Json("GET", "/api2/dashboard/assets?guid=" + guid)["Items"]);
            // The Location the asset list gives is itself a servable route; it is fetched as-is
            // with the token.
            var item = _api.Send("GET", (string)asset["Location"], _server.Token());
            Assert.Equal("image/png", item.ContentType);
            Assert.Equal(WebApiServer.Png, item.Body);
            // Takes the text between the first "=" and the next "&" and unescapes it; a Location
            // shaped like "…?id=a%2F7&key=logo.png" yields "a/7".
            var id = Uri.UnescapeDataString(((string)asset["Location"]).Split('=')[1].Split('&')[0]);
            Assert.Equal("logo.png", (string)Json("GET", "/api3/asset?id=" + id + "&hub=" + _server.HubId)["Items"].Single()["Key"]);
            Assert.Equal(WebApiServer.Png, _api.Send("GET", "/api2/asset/item?id=" + id + "&key=logo.png", _server.Token()).Body);

            // Once the dashboard is deleted, loading it answers no Dashboard. That call goes
            // through Send rather than Json because only the body is checked.
            Json("DELETE", "/api3/dashboard?guid=" + guid);
            Assert.Null(JObject.Parse(_api.Send("GET", "/api3/dashboard?guid=" + guid, _server.Token()).Text)["Dashboard"]);
            // A second delete of the same guid is reported as an error message in the body, not as
            // a failing status.
            Assert.Equal("Could not load dashboard", (string)Json("DELETE", "/api3/dashboard?guid=" + guid)["Error"]["Message"]);
            var other = Guid.NewGuid().ToString("N");
            // A dashboard made directly through the service, with no definition or assets, must be
            // deletable through api2 as well.
            _server.Container.Resolve<IDashboardService>().Create("user/1", _server.GroupId, new Velrania.Server.Core.Dto.DashboardDto { Name = "Old", Guid = other });
            Assert.NotNull(Json("GET", "/api3/dashboard?guid=" + other)["Dashboard"]);
            Assert.Null(Json("DELETE", "/api2/dashboard?guid=" + other)["Error"]);
            Assert.Null(JObject.Parse(_api.Send("GET", "/api3/dashboard?guid=" + other, _server.Token()).Text)["Dashboard"]);
        }

        // The rights a loaded dashboard lists are the caller's own: the hub's owner may change and
        // delete it, a member of the hub who may only view it may not.
        [Fact]
        public void LoadedDashboardListsTheCallersRights()
        {
            var name = "member" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The new user is created as confirmed by the admin ("user/1") so that a token can be
            // issued for it.
            var member = (Velrania.Server.Core.Dto.UserDto)_server.Container.Resolve<IUserService>().Create("user/1", new Velrania.Server.Core.Dto.UserDto { Username = name, Email = name + "@example.org", Name = "A Member" }, true);
            // These service calls return null on success, so a non-null result is the error that
            // fails the test.
            Assert.Null(_server.Container.Resolve<IHubService>().AddMembers("user/1", _server.HubId, new[] { member.Id }));
            Assert.Null(_server.Container.Resolve<IDashboardService>().SetAccess("user/1", _server.DashboardId, member.Id, true));
            // Membership and access changes are read through indexes, so the rights check waits
            // for them.
            _server.WaitForIndexes();
            var token = _server.Container.Resolve<IAuthenticationTokenService>().Generate(name);

            // Each anonymous pair is a caller's token and the Allowed value every one of its
            // permissions must carry.
            foreach (var caller in new[] { new { Token = _server.Token(), Allowed = true }, new { Token = token, Allowed = false } })
            {
                var permissions = Json("GET", "/api3/dashboard?guid=" + _server.DashboardGuid, caller.Token)["Dashboard"]["Permissions"];
                // The keys are compared in order, so the route must list exactly these two, update
                // first.
                Assert.Equal(new[] { "UpdateDashboard", "DeleteDashboard" }, permissions.Select(x => (string)x["Key"]));
                Assert.All(permissions, x => Assert.Equal(caller.Allowed, (bool)x["Allowed"]));
            }
        }

        [Fact]
        public void DashboardGroupIsCreatedInTheHub()
        {
            // The group is created with a form post, once per generation; each answer carries the
            // new group's id.
            var v3 = Json("POST", "/api3/dashboardgroup", null, "HubId=" + _server.HubId + "&Name=Created3");
            var v2 = Json("POST", "/api2/dashboardgroup", null, "HubId=" + _server.HubId + "&Name=Created2");
            // Both groups must appear by id and name in the hub's manifest read afterwards.
            var groups = Json("GET", "/api3/manifest")["Hubs"].Single(x => (string)x["Id"] == _server.HubId)["Groups"];
            Assert.Contains(groups, x => (string)x["Id"] == (string)v3["Group"]["Id"] && (string)x["Name"] == "Created3");
            Assert.Contains(groups, x => (string)x["Id"] == (string)v2["Group"]["Id"] && (string)x["Name"] == "Created2");
        }

        [Fact]
        public void BrowsingAnswersItemListsForTheHub()
        {
            // Only the presence of an Items list is asserted here; what the seeded hub holds is
            // not checked.
            Assert.NotNull(Json("GET", "/api2/data/browse?hub=" + _server.HubId)["Items"]);
            Assert.NotNull(Json("GET", "/api3/data/browse?hub=" + _server.HubId)["Items"]);
            Assert.NotNull(Json("GET", "/api3/asset/browse?hub=" + _server.HubId + "&assettype=image")["Items"]);
            Assert.NotNull(Json("GET", "/api2/asset/browse?hub=" + _server.HubId + "&assettype=image")["Items"]);
            // A parent that is not stored has no children.
            Assert.Empty(Json("GET", "/api2/data/browse?hub=" + _server.HubId + "&parent=dataconnection/404")["Items"]);
            Assert.Empty(Json("GET", "/api3/data/browse?hub=" + _server.HubId + "&parent=dataconnection/404")["Items"]);
            // api3 reads data sources with a GET query, while api2 takes the guid as a POST form
            // field.
            Assert.NotNull(Json("GET", "/api3/dashboard/datasources?guid=" + _server.DashboardGuid)["DataSources"]);
            Assert.NotNull(Json("POST", "/api2/dashboard/datasources", null, "guid=" + _server.DashboardGuid)["DataSources"]);
        }

        [Fact]
        public void ThumbnailIsThePngStoredForTheDashboard()
        {
            // The thumbnail is stored through the service for size "sm" only, which is the size
            // both generations are then asked for.
            _server.Container.Resolve<IDashboardService>().SetThumbnail("user/1", _server.DashboardGuid, "sm", new MemoryStream(WebApiServer.Png));
            foreach (var api in new[] { "api2", "api3" })
            {
                var thumbnail = _api.Send("GET", "/" + api + "/dashboard/thumbnail?guid=" + _server.DashboardGuid + "&size=sm", _server.Token());
                Assert.Equal("image/png", thumbnail.ContentType);
                Assert.Equal(WebApiServer.Png, thumbnail.Body);
            }
        }

        [Fact]
        public void JsRuntimeIsTheStoredMobileZip()
        {
            // The runtime is served without any token.
            var zip = _api.Send("GET", "/api3/jsruntime?version=1.0.0");
            Assert.Equal(200, zip.Status);
            var stored = new MemoryStream();
            // The answer must be byte-for-byte the attachment stored under this key.
            _server.Store.DatabaseCommands.GetAttachment("jsruntime:mobile:mobile.zip").Data().CopyTo(stored);
            Assert.Equal(stored.ToArray(), zip.Body);
            // A version with no stored runtime answers 404.
            Assert.Equal(404, _api.Send("GET", "/api3/jsruntime?version=0.0.404").Status);
        }

        // With a cache, a repeated request is answered from it even after the store changed;
        // without one (the app's default), from the store. Memcached is Debian's, which .ci/run
        // starts; redis is the TLS redis-server it starts (see there); azure is the AppFabric stand-in.
        [Theory]
        [InlineData("memory", 9112)]
        [InlineData("redis", 9113)]
        [InlineData("memcached", 9114)]
        [InlineData("azure", 9115)]
        public void CachedAppAnswersARepeatedRequestFromItsCache(string type, int port)
        {
            // Reads the stored bytes and their Version metadata, so the request asks for the
            // version that actually exists.
            var attachment = _server.Store.DatabaseCommands.GetAttachment("jsruntime:mobile:mobile.zip");
            var stored = new MemoryStream();
            attachment.Data().CopyTo(stored);
            var version = attachment.Metadata.Value<string>("Version");
            // A second app on its own port, with caching on and the given cache type. The redis
            // endpoint and TLS keys are passed for every type. The using block disposes it after
            // the test.
            using (var cached = new WebApp(_server, port, new Dictionary<string, string> { { "cache.enabled", "true" }, { "cache.type", type }, { "cache.redis.endpoints", "127.0.0.1:6380" }, { "cache.redis.ssl", "true" } }))
            {
                var path = "/api3/jsruntime?version=" + version;
                try
                {
                    // The first request fills the cache with the stored bytes.
                    Assert.Equal(stored.ToArray(), cached.Send("GET", path).Body);
                    // Replaces the stored zip with three bytes but keeps the same metadata, so the
                    // version still matches.
                    _server.Store.DatabaseCommands.PutAttachment("jsruntime:mobile:mobile.zip", null, new MemoryStream(new byte[] { 1, 2, 3 }), attachment.Metadata);
                    // The cached app still answers the old bytes.
                    Assert.Equal(stored.ToArray(), cached.Send("GET", path).Body);
                    // The uncached app answers the new bytes, which proves the store really
                    // changed.
                    Assert.Equal(new byte[] { 1, 2, 3 }, _api.Send("GET", path).Body);
                }
                finally
                {
                    // Puts the original zip back even when an assertion fails, because other tests
                    // compare against it.
                    _server.Store.DatabaseCommands.PutAttachment("jsruntime:mobile:mobile.zip", null, new MemoryStream(stored.ToArray()), attachment.Metadata);
                }
            }
        }

        // A view over PostgreSQL (which .ci/run starts), refreshed as the data service does: its
        // data item is served alone, with others, and by its hash.
        [Fact]
        public void DataItemsOfARefreshedViewAreServed()
        {
            var data = _server.Container.Resolve<IDataService>();
            // CreateConnection returns an object, which is cast to DataConnectionDto; the ODBC
            // connection string comes from the core tests' helper.
            var connection = (Velrania.Server.Core.Dto.DataConnectionDto)data.CreateConnection(_server.UserId, _server.HubId, null, "Odbc", Velrania.Server.Service.Tests.CoreServer.Odbc(Velrania.Server.Service.Tests.CoreServer.PostgreSql));
            // The view selects region and amount ordered by amount. IsActive and an hourly crontab
            // make it look like a scheduled view; the refresh is still triggered by hand below.
            var view = new Velrania.Server.Core.Data.DataView { Name = "sales", DataType = "Odbc", HubId = _server.HubId, DataConnectionId = connection.Id, IsActive = true, Crontab = "0 * * * *", Properties = new Dictionary<string, string> { { "CommandText", "select region, amount from sales order by amount" } }, Guid = Guid.NewGuid().ToString() };
            using (var session = _server.Store.OpenSession())
            {
                // Saving assigns view.Id, which UpdateView then needs.
                session.Store(view);
                session.SaveChanges();
            }
            ((Velrania.Server.Core.Services.DataService)data).UpdateView("user/1", view.Id);
            // The refresh fills in DataItems, so the view is loaded again after indexing to see
            // them.
            _server.WaitForIndexes();
            using (var session = _server.Store.OpenSession())
                view = session.Load<Velrania.Server.Core.Data.DataView>(view.Id);
            var guid = view.DataItems.First().Guid;

            // The data is checked as JSON text: a row is an array, and the amount is written with
            // a decimal (20.0).
            Assert.Contains("[\"West\",20.0]", (string)Json("GET", "/api3/data/item/" + guid)["DataItem"]["Data"]);
            // The body lists the wanted items as objects with a Guid each.
            var items = new JObject { { "Items", new JArray { new JObject { { "Guid", guid } } } } }.ToString();
            Assert.Contains("\"West\",20", (string)Post("/api2/data/item", items)["Result"].Single()["Data"]);
            Assert.Equal(guid, (string)Post("/api3/data/items", items)["Result"].Single()["Guid"]);
            // The hash route takes a plain array of guids and answers each one's Id and a
            // non-empty Hash.
            var hashed = Post("/api3/data/hash", new JObject { { "Guids", new JArray { guid } } }.ToString())["Items"].Single();
            Assert.Equal(guid, (string)hashed["Id"]);
            Assert.False(string.IsNullOrEmpty((string)hashed["Hash"]));
            // A second refresh with the same data keeps the attachment and the hash.
            ((Velrania.Server.Core.Services.DataService)data).UpdateView("user/1", view.Id);
            // Indexing must catch up before the second hash is read and compared.
            _server.WaitForIndexes();
            Assert.Equal((string)hashed["Hash"], (string)Post("/api3/data/hash", new JObject { { "Guids", new JArray { guid } } }.ToString())["Items"].Single()["Hash"]);
        }

        /// <summary>
        /// Like Json, but sends a UTF-8 JSON body with the fixture's token and applies the same 200
        /// check.
        /// </summary>
        private JObject Post(string path, string json)
        {
            var answer = _api.Send("POST", path, _server.Token(), "application/json", Encoding.UTF8.GetBytes(json));
            Assert.True(answer.Status == 200, answer.Status + " " + answer.Text);
            return JObject.Parse(answer.Text);
        }

        [Fact]
        public void FederatedMetadataNamesTheAudienceAndTheSelectedCertificate()
        {
            // An administrator puts the two certificates in the machine store and selects them
            // with the audience, as the control panel's authentication page does.
            var admin = _server.Container.Resolve<IAdministrationService>();
            // Each certificate gets a unique subject and an empty password.
            var rp = CertUtil.GenerateCertificate("Velrania RP " + Guid.NewGuid().ToString("N"), new SecureString());
            var sts = CertUtil.GenerateCertificate("Velrania STS " + Guid.NewGuid().ToString("N"), new SecureString());
            // The certificates go into the machine store, so the finally block removes them
            // whatever the outcome.
            try
            {
                CertUtil.AddCertificateToStore(rp, StoreName.My);
                CertUtil.AddCertificateToStore(sts, StoreName.My);
                // Each purpose is bound to its certificate by thumbprint.
                admin.SelectCertificate("user/1", CertificatePurpose.AdfsRP, rp.Thumbprint);
                admin.SelectCertificate("user/1", CertificatePurpose.AdfsSTS, sts.Thumbprint);
                // UpdateSetting returns null on success.
                Assert.Null(admin.UpdateSetting("user/1", "adfs_audience_uri", "https://velrania.test/"));

                // The metadata route is read without a token.
                var answer = _api.Send("GET", "/api3/federatedmetadata");
                Assert.True(answer.Status == 200, answer.Status + " " + answer.Text);
                Assert.StartsWith("application/xml", answer.ContentType);
                var metadata = XDocument.Parse(answer.Text);
                // The metadata's root entityID must be the audience setting.
                Assert.Equal("https://velrania.test/", (string)metadata.Root.Attribute("entityID"));
                // The RP certificate's raw bytes, base64-encoded, must appear in the metadata.
                Assert.Contains(Convert.ToBase64String(rp.RawData), answer.Text);
                // TrimEnd avoids a doubled slash when the app URL already ends in one.
                Assert.Contains(_api.Url.TrimEnd('/') + "/viewer/adfslogin", answer.Text);
            }
            finally
            {
                CertUtil.RemoveCertificateFromStore(rp.Thumbprint, StoreName.My);
                CertUtil.RemoveCertificateFromStore(sts.Thumbprint, StoreName.My);
            }
        }

        [Fact]
        public void RootRedirectsToTheViewer()
        {
            // Without a token, the root answers a redirect rather than a page.
            var root = _api.Send("GET", "/");
            Assert.Equal(302, root.Status);
            Assert.Equal("/viewer/", root.Location);
        }

        [Fact]
        public void RequestFailingItsDtoValidationGets400()
        {
            // "abc" is not an id form the avatar route accepts, and "comment-1" is not one the
            // activity delete accepts, so both answer 400.
            Assert.Equal(400, _api.Send("GET", "/api3/user/abc/avatar", _server.Token()).Status);
            Assert.Equal(400, _api.Send("DELETE", "/api3/activity?id=comment-1", _server.Token()).Status);
        }
    }
}
