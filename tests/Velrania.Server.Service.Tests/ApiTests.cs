/*
 * Runs API and service tests against one CoreServer fixture shared through the "core server"
 * collection. Every test sees the same store, container and instance document, so a test that
 * changes a shared setting puts it back. Tests reach the server in three ways: HTTP requests
 * through _server.Send, services resolved from _server.Container, and the RavenDB store directly,
 * used to check what was persisted. Indexes update asynchronously, so tests that query right after
 * writing first wait for non-stale results or call WaitForIndexes. MigrationTests covers the
 * schema upgrade and the shape-file loader used by map updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Text;
using Autofac;
using Newtonsoft.Json;
using Quartz;
using Raven.Client;
using RestSharp;
using Velrania.Server.Core;
using Velrania.Server.Core.Administration;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.DataProviders;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Service.Jobs;
using Velrania.Server.Service.Updates;
using Xunit;

namespace Velrania.Server.Service.Tests
{
    /// <summary>
    /// xUnit hands each class in this collection the same CoreServer instance and does not run the
    /// classes in parallel.
    /// </summary>
    [Collection("core server")]
    public class ApiTests
    {
        private readonly CoreServer _server;

        public ApiTests(CoreServer server)
        {
            _server = server;
        }

        [Fact]
        public void NewInstanceHoldsItsDocumentsAdminAndIndexes()
        {
            using (var session = _server.Store.OpenSession())
            {
                // The instance document must carry the current schema version in its metadata, the
                // Null data source, an admin user at "user/1" and three email templates.
                var instance = session.Load<Instance>(SettingsUtil.INSTANCE_ID);
                Assert.Equal(SchemaUpdates.CurrentVersion, session.Advanced.GetMetadataFor(instance).Value<int>("Schema-Version"));
                Assert.Contains("Null", instance.SupportedDataSources);
                Assert.Equal("admin", session.Load<User>("user/1").Username);
                Assert.All(new[] { "email/1", "email/2", "email/3" }, id => Assert.NotNull(session.Load<EmailTemplate>(id)));
            }
            // Index names and attachment headers are read through raw database commands, looking
            // at no more than the first 100 entries.
            Assert.Contains("UserSearch", _server.Store.DatabaseCommands.GetIndexNames(0, 100));
            Assert.NotEmpty(_server.Store.DatabaseCommands.GetAttachmentHeadersStartingWith("jsruntime:", 0, 100));
        }

        [Fact]
        public void BackupScheduleFollowsTheStoredSettings()
        {
            var scheduler = _server.Container.Resolve<IScheduler>();
            var instance = _server.Container.Resolve<IInstanceService>().Load(SettingsUtil.INSTANCE_ID);
            instance.BackupSettings = new BackupSettings { Directory = "backup", Enabled = true, Schedule = "30 2 * * *" };
            _server.Container.Resolve<IInstanceService>().Flush(instance);

            Assert.Equal(HttpStatusCode.OK, _server.Send(Method.POST, "administration/schedulebackup?execid=user/1", new object()).StatusCode);

            // The five-field "30 2 * * *" (minute 30, hour 2) becomes Quartz's six-field "0 30 2 ?
            // * *". A seconds field of 0 is put in front, and day-of-month becomes "?" because
            // Quartz needs one of its two day fields to be "?".
            var trigger = (ICronTrigger)scheduler.GetTrigger(new TriggerKey("ScheduledBackupJobTriggerKey"));
            Assert.Equal("0 30 2 ? * *", trigger.CronExpressionString);
            Assert.Equal(TriggerState.Normal, scheduler.GetTriggerState(trigger.Key));
            // After the setting is disabled and scheduling runs again, the same trigger is paused
            // rather than removed, so its state can still be read by key.
            instance.BackupSettings.Enabled = false;
            _server.Container.Resolve<IInstanceService>().Flush(instance);
            _server.Send(Method.POST, "administration/schedulebackup?execid=user/1", new object());
            Assert.Equal(TriggerState.Paused, scheduler.GetTriggerState(trigger.Key));
        }

        [Fact]
        public void OnlyFreshSignedRequestsAreServed()
        {
            // A request through _server.Send is answered with OK. The HttpClient below sends its
            // own requests to the same endpoint on port 28953.
            Assert.Equal(HttpStatusCode.OK, _server.Send(Method.GET, "administration/noop").StatusCode);

            using (var client = new HttpClient())
            {
                var uri = new Uri("http://localhost:28953/api/administration/noop");
                // Sends a GET with an Authorization header of scheme "des" carrying the given
                // parameter, or with no header when the parameter is null, and returns the status
                // code.
                Func<string, HttpStatusCode> get = parameter =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    if (parameter != null)
                        request.Headers.Authorization = new AuthenticationHeaderValue("des", parameter);
                    return client.SendAsync(request).Result.StatusCode;
                };
                // The signing key is the UTF-8 bytes of the instance id, so a parameter signed
                // with any other key, as in the last case, must be refused.
                var key = Encoding.UTF8.GetBytes(SettingsUtil.INSTANCE_ID);
                var signed = ApiUtil.CreateAuthorizationParameter("GET", uri, null, key);

                // The order matters: the same signed parameter succeeds once and is refused when
                // sent again.
                Assert.Equal(HttpStatusCode.Unauthorized, get(null));
                Assert.Equal(HttpStatusCode.OK, get(signed));
                Assert.Equal(HttpStatusCode.Unauthorized, get(signed));
                // This parameter is built by hand as hash:nonce:timestamp so the timestamp can be
                // set 600 seconds in the past. The signature covers the method, the lower-cased
                // URI, the timestamp, the nonce and an empty string.
                var stale = (ulong.Parse(ApiUtil.GetTimestamp()) - 600).ToString();
                var nonce = Guid.NewGuid().ToString("N");
                var hash = ApiUtil.HashSignature(ApiUtil.CreateSignature("GET", uri.ToString().ToLowerInvariant(), stale, nonce, string.Empty), key);
                Assert.Equal(HttpStatusCode.Unauthorized, get(hash + ":" + nonce + ":" + stale));
                // A request dated ahead of the server by more than the maximum age is as stale.
                var early = (ulong.Parse(ApiUtil.GetTimestamp()) + 600).ToString();
                nonce = Guid.NewGuid().ToString("N");
                hash = ApiUtil.HashSignature(ApiUtil.CreateSignature("GET", uri.ToString().ToLowerInvariant(), early, nonce, string.Empty), key);
                Assert.Equal(HttpStatusCode.Unauthorized, get(hash + ":" + nonce + ":" + early));
                Assert.Equal(HttpStatusCode.Unauthorized, get(ApiUtil.CreateAuthorizationParameter("GET", uri, null, Encoding.UTF8.GetBytes("other"))));
            }
        }

        [Fact]
        public void LoggedEventIsReturnedByEvents()
        {
            var admin = _server.Container.Resolve<IAdministrationService>();
            var message = "remote " + Guid.NewGuid();

            admin.LogToServer("user/1", DateTime.Now, "Info", "Velrania.ControlPanel", message, "tests");

            RemoteLogEvent logged = null;
            object answer = null;
            // Polls up to 50 times, 100 ms apart (about five seconds), because the logged entry
            // may not be readable at once. The loop stops as soon as the message is found.
            for (var i = 0; i < 50 && logged == null; i++, Thread.Sleep(100))
            {
                answer = admin.RequestLogEntries("user/1", null);
                // RequestLogEntries returns an object. Anything that is not an event array counts
                // as empty, and if it is a string it becomes the assertion's failure message
                // below.
                logged = (answer as RemoteLogEvent[] ?? new RemoteLogEvent[0]).FirstOrDefault(x => x.Message == message);
            }
            Assert.True(logged != null, answer as string);
            Assert.Equal("Velrania.ControlPanel", logged.Logger);
            Assert.Equal("Info", logged.Level);
        }

        [Fact]
        public void UserProviderSchemasAreServedFromTheirFolder()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dataproviderschemas");
            Directory.CreateDirectory(folder);
            // The bundled PostgreSQL ODBC schema is read from the Core project's sources, four
            // levels up from the test output folder. It is saved under a new id so it can be told
            // apart as a user schema.
            var schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "Velrania.Server.Core", "Resources", "DataProviderSchemas", "OdbcPostgreSql.xml"));
            File.WriteAllText(Path.Combine(folder, "mine.xml"), schema.Replace("<id>odbcpostgresql</id>", "<id>mypostgresql</id>"));

            var response = _server.Send(Method.GET, "administration/userdataproviderschemas");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Single requires the user folder to yield exactly one schema, the one written here.
            Assert.Equal("mypostgresql", JsonConvert.DeserializeObject<DataProviderSchema[]>(response.Content).Single().Id);
        }

        [Fact]
        public void ScheduledJobsPurgeExpiredTokensBadLoginsAndCheckouts()
        {
            var store = _server.Store;
            // The expired token and the checkout are dated an hour back. The fresh token keeps its
            // default Created value and must survive the purge.
            var expired = new AuthenticationToken { UserId = "user/1", Created = DateTime.UtcNow.AddHours(-1) };
            var fresh = new AuthenticationToken { UserId = "user/1" };
            var checkout = new DataViewCheckout { DataViewId = "dataview/1", Created = DateTime.UtcNow.AddHours(-1) };
            using (var session = store.OpenSession())
            {
                session.Store(expired);
                session.Store(fresh);
                session.Store(checkout);
                session.SaveChanges();
                // These queries block until the two named indexes have taken in the new documents,
                // so the jobs below do not run against stale indexes.
                session.Query<AuthenticationToken, Velrania.Server.Indexes.AuthTokensByExpiration>().Customize(x => x.WaitForNonStaleResults()).ToList();
                session.Query<DataViewCheckout, Velrania.Server.Indexes.CheckedOutDataViews>().Customize(x => x.WaitForNonStaleResults()).ToList();
            }
            // The failed login with a wrong password leaves a "badlogin/" document for the purge
            // job to remove.
            _server.Send(Method.POST, "auth/validate", new KeyValuePair<string, string>("admin", "wrong"));
            Assert.NotEmpty(store.DatabaseCommands.StartsWith("badlogin/", null, 0, 100));

            // The jobs are resolved from the container and run directly instead of waiting for the
            // scheduler.
            _server.Container.Resolve<PurgeExpiredAuthTokensJob>().Execute(null);
            _server.Container.Resolve<PurgeBadLoginsJob>().Execute(0);
            _server.Container.Resolve<PurgeExpiredDataViewCheckoutsJob>().Execute(null);
            // The performance counters they read are Windows-only: these fail softly here.
            _server.Container.Resolve<StatisticsCollectionJob>().Execute(null);
            _server.Container.Resolve<IdleGCJob>().Execute(null);

            using (var session = store.OpenSession())
            {
                Assert.Null(session.Load<AuthenticationToken>(expired.Id));
                Assert.NotNull(session.Load<AuthenticationToken>(fresh.Id));
                Assert.Null(session.Load<DataViewCheckout>(checkout.Id));
            }
            Assert.Empty(store.DatabaseCommands.StartsWith("badlogin/", null, 0, 100));
        }

        [Fact]
        public void OdbcConnectionIsTestedOnPostgreSql()
        {
            var hub = _server.CreateHub();

            // The second connection string differs only in its port, 5439 instead of 5432. The
            // failure must name that port in its status description or content.
            var right = _server.Send(Method.POST, "data/testconnection?execid=user/1&hubid=" + hub, CoreServer.Odbc(CoreServer.PostgreSql));
            var wrong = _server.Send(Method.POST, "data/testconnection?execid=user/1&hubid=" + hub, CoreServer.Odbc(CoreServer.PostgreSql.Replace("5432", "5439")));

            Assert.Equal("true", right.Content);
            Assert.Contains("5439", wrong.StatusDescription + wrong.Content);
        }

        [Fact]
        public void ConnectionRoundTripKeepsItsSecretEncryptedAtRest()
        {
            var hub = _server.CreateHub();
            var response = _server.Send(Method.POST, "data/createconnection?execid=user/1&hubid=" + hub + "&containerid=&datatype=Odbc&iskpi=false", CoreServer.Odbc(CoreServer.PostgreSql));
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusDescription);
            var created = JsonConvert.DeserializeObject<DataConnectionDto>(response.Content);
            created.Name = "renamed";

            Assert.Equal(HttpStatusCode.OK, _server.Send(Method.POST, "data/updateconnection?execid=user/1&id=" + created.Id, created).StatusCode);
            // The loaded DTO returns the connection string as it was sent. The stored document,
            // checked next, must hold a different value.
            var loaded = JsonConvert.DeserializeObject<DataConnectionDto>(_server.Send(Method.GET, "data/loadconnection?execid=user/1&id=" + created.Id + "&dto=true").Content);

            Assert.Equal("renamed", loaded.Name);
            Assert.Equal(CoreServer.PostgreSql, loaded.Properties["ConnectionString"]);
            using (var session = _server.Store.OpenSession())
                Assert.NotEqual(CoreServer.PostgreSql, session.Load<DataConnection>(created.Id).Properties["ConnectionString"]);
        }

        [Fact]
        public void ViewDataIsReadWithItsParameterAndStoredOnUpdate()
        {
            var hub = _server.CreateHub();
            // The connection is created through the service, and indexes are waited on before the
            // view request uses it.
            var connection = (DataConnectionDto)_server.Container.Resolve<IDataService>().CreateConnection("user/1", hub, null, "Odbc", CoreServer.Odbc(CoreServer.PostgreSql));
            _server.WaitForIndexes();
            // The CommandText has a {{ region }} placeholder that the region parameter fills with
            // East, so the single returned data item must contain East rows and no West rows.
            var view = new DataViewDto { Name = "Sales", DataType = "Odbc", DataConnectionId = connection.Id, Properties = new Dictionary<string, string> { { "CommandText", "select region, amount from sales where region = {{ region }} order by amount" } }, Parameters = new List<DataParameter> { new DataParameter { Name = "region", Type = "String", Value = "East" } } };

            var items = JsonConvert.DeserializeObject<DataItem[]>(_server.Send(Method.POST, "data/getdata?execid=user/1&hubid=" + hub, view).Content);
            Assert.DoesNotContain("West", items.Single().Data);
            Assert.Contains("East", items.Single().Data);

            // A view as CreateView stores it, stored directly so that the refresh below is the
            // request under test.
            var stored = new Velrania.Server.Core.Data.Odbc.View { Name = view.Name, DataType = "Odbc", HubId = hub, DataConnectionId = connection.Id, Properties = view.Properties, Parameters = view.Parameters, Guid = Guid.NewGuid().ToString() };
            using (var session = _server.Store.OpenSession())
            {
                session.Store(stored);
                session.SaveChanges();
            }
            // The refresh must set the view's LastStatus to Success and store its data as one
            // attachment under "data:dataview:" plus the view id. That attachment again holds only
            // East rows.
            Assert.Equal(HttpStatusCode.OK, _server.Send(Method.POST, "data/updateview?execid=user/1&viewid=" + stored.Id, new object()).StatusCode);
            using (var session = _server.Store.OpenSession())
                Assert.Equal("Success", session.Load<DataView>(stored.Id).LastStatus);
            var key = _server.Store.DatabaseCommands.GetAttachmentHeadersStartingWith("data:dataview:" + stored.Id + ":", 0, 10).Single().Key;
            var data = new StreamReader(_server.Store.DatabaseCommands.GetAttachment(key).Data()).ReadToEnd();
            Assert.Contains("East", data);
            Assert.DoesNotContain("West", data);
        }

        [Fact]
        public void ManifestListsTheHubGroupAndDashboard()
        {
            var hub = _server.CreateHub();
            var group = (DashboardGroupDto)_server.Container.Resolve<IDashboardGroupService>().Create("user/1", hub, new DashboardGroupDto { Name = "Finance" });
            _server.Container.Resolve<IDashboardService>().Create("user/1", group.Id, new DashboardDto { Name = "Quarter", Guid = Guid.NewGuid().ToString("N") });

            _server.WaitForIndexes();
            // The manifest is generated for user/1 once indexes are current. It must mention the
            // hub id, the group name and the dashboard name.
            var manifest = _server.Send(Method.POST, "manifest/generate?userid=user/1", new object()).Content;

            Assert.Contains(hub, manifest);
            Assert.Contains("Finance", manifest);
            Assert.Contains("Quarter", manifest);
        }

        [Fact]
        public void PasswordsAreValidatedAndDirectoryUsersRefusedWhileTheDirectoryIsUnreachable()
        {
            // Writes the "authtype" setting straight into the instance document. The finally block
            // writes null back, so later tests on the shared server do not run under "ad".
            Action<string> authtype = value =>
            {
                using (var session = _server.Store.OpenSession())
                {
                    session.Load<Instance>(SettingsUtil.INSTANCE_ID).Settings["authtype"] = value;
                    session.SaveChanges();
                }
            };
            var users = _server.Container.Resolve<IUserService>();
            var name = "jdoe" + Guid.NewGuid().ToString("N");
            users.SetPassword("user/1", ((UserDto)users.Create("user/1", new UserDto { Username = name, Email = name + "@example.org", Name = "J Doe" }, true)).Id, "secret".ToSecureString());
            Func<string> validate = () => _server.Send(Method.POST, "auth/validate", new KeyValuePair<string, string>(name, "secret")).Content;
            Assert.Equal("true", validate());

            // Under "ad" with no directory reachable, the local user and the SID check are
            // refused. The built-in admin is still checked by its own password: the right one
            // gives true and a wrong one gives false.
            authtype("ad");
            try
            {
                Assert.Equal("false", validate());
                Assert.Equal("false", _server.Send(Method.POST, "auth/validatesid", new KeyValuePair<string, string>(name, "S-1-5-21-1-2-3-1001")).Content);
                Assert.Equal("true", _server.Send(Method.POST, "auth/validate", new KeyValuePair<string, string>("admin", "secret")).Content);
                Assert.Equal("false", _server.Send(Method.POST, "auth/validate", new KeyValuePair<string, string>("admin", "wrong")).Content);
            }
            finally
            {
                authtype(null);
            }
        }
    }

    [Collection("core server")]
    public class MigrationTests
    {
        private readonly CoreServer _server;

        public MigrationTests(CoreServer server)
        {
            _server = server;
        }

        [Fact]
        public void OlderSchemaIsBroughtToTheCurrentVersion()
        {
            Func<int> version = () =>
            {
                using (var session = _server.Store.OpenSession())
                    return session.Advanced.GetMetadataFor(session.Load<Instance>(SettingsUtil.INSTANCE_ID)).Value<int>("Schema-Version");
            };
            using (var session = _server.Store.OpenSession())
            {
                // Sets the stored schema version back to 51 so that ApplyUpdates has upgrades to
                // run.
                session.Advanced.GetMetadataFor(session.Load<Instance>(SettingsUtil.INSTANCE_ID))["Schema-Version"] = 51;
                session.SaveChanges();
            }
            var init = _server.Container.Resolve<InitializationService>();

            // ApplyUpdates returns true when it applied updates, and false on the second call once
            // the version is current.
            Assert.True(init.ApplyUpdates("user/1", SettingsUtil.INSTANCE_ID));
            Assert.Equal(SchemaUpdates.CurrentVersion, version());
            Assert.False(init.ApplyUpdates("user/1", SettingsUtil.INSTANCE_ID));
        }

        [Fact]
        public void ShapeRecordsWithoutAShapeKeepTheirAttributeRows()
        {
            // Three records (point, null shape, point) and three attribute rows A, B and C.
            var shp = new MemoryStream();
            shp.Write(new byte[100], 0, 100);
            foreach (var type in new[] { 1, 0, 1 })
            {
                // A type 1 record gets 20 bytes of content and a type 0 record only 4. Each record
                // starts with its type written as a four-byte integer.
                var content = new byte[type == 1 ? 20 : 4];
                BitConverter.GetBytes(type).CopyTo(content, 0);
                // Each record is preceded by an 8-byte header whose last byte is half the content
                // length: 10 for the 20-byte records and 2 for the 4-byte one.
                shp.Write(new byte[] { 0, 0, 0, 1, 0, 0, 0, (byte)(content.Length / 2) }, 0, 8);
                shp.Write(content, 0, content.Length);
            }
            // The attribute table is a 32-byte header, one 32-byte field descriptor for NAME, a
            // 0x0d byte, then the rows " A B C".
            var dbf = new MemoryStream();
            var header = new byte[32];
            header[4] = 3;
            header[10] = 2;
            dbf.Write(header, 0, 32);
            var field = new byte[32];
            Encoding.ASCII.GetBytes("NAME").CopyTo(field, 0);
            field[11] = (byte)'C';
            field[16] = 1;
            dbf.Write(field, 0, 32);
            dbf.WriteByte(0x0d);
            dbf.Write(Encoding.ASCII.GetBytes(" A B C"), 0, 6);
            // Writing left both streams at their end, so they are rewound for Load to read from
            // the start.
            shp.Position = dbf.Position = 0;

            var layer = new Velrania.Server.Service.Updates.MapUpdate.MapLayer();
            layer.Load(shp, dbf);

            // The null-shape record yields no item but still consumes row B, so the third record
            // is paired with C rather than B.
            Assert.Equal(new object[] { "A", "C" }, layer.Items.Select(i => i.MetaData["NAME"]).ToArray());
        }
    }
}
