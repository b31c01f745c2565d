/*
 * Builds the fixture for the web API tests: a CoreServer reached over HTTP, seeded with one user
 * and a chain of objects owned by that user, plus a WebApp that hosts the REST API. The
 * constructor creates each object through services from the container and keeps every returned id
 * in a readonly field for the tests. Tests call the API with tokens from Token. WebApiCollection
 * shares one WebApiServer across the "web api" collection, and Dispose stops the hosted API before
 * disposing the core server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Autofac;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Service.Tests;
using Xunit;

namespace Velrania.Server.WebApi.Tests
{
    // The core server over HTTP, and the REST API under xsp4 at / against it. A user with a
    // password who owns a hub with a dashboard group, a dashboard, a KPI group and a KPI related
    // to the dashboard.
    public class WebApiServer : CoreServer, IDisposable
    {
        public const string Password = "s3cret!";
        /// <summary>
        /// Stored as the user's small avatar, so tests can compare what the API returns with these
        /// exact bytes.
        /// </summary>
        public static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        /// <summary>
        /// The random suffix keeps the username unique across runs against the same store.
        /// </summary>
        public readonly string UserName = "jdoe" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string UserId, HubId, GroupId, DashboardId, KpiGroupId, KpiId;
        public readonly string DashboardGuid = Guid.NewGuid().ToString("N");
        public readonly WebApp Api;

        public WebApiServer() : base(true)
        {
            var users = Container.Resolve<IUserService>();
            UserId = Created<UserDto>(users.Create("user/1", new UserDto { Username = UserName, Email = UserName + "@example.org", Name = "J Doe" }, true)).Id;
            // The small avatar, stored as the user service stores it.
            Store.DatabaseCommands.PutAttachment(UserId + ":sm-avatar", null, new MemoryStream(Png), new Raven.Json.Linq.RavenJObject());
            users.SetPassword("user/1", UserId, Password.ToSecureString());
            // Each object is created under the one before it: the hub under the user, the group
            // under the hub, the dashboard under the group. The KPI group, made as a Null-type
            // connection in the hub, then takes the KPI.
            HubId = Created<HubDto>(Container.Resolve<IHubService>().Create("user/1", UserId, new HubDto { Name = "Sales " + Guid.NewGuid().ToString("N") }, 5, 5)).Id;
            GroupId = Created<DashboardGroupDto>(Container.Resolve<IDashboardGroupService>().Create("user/1", HubId, new DashboardGroupDto { Name = "Finance" })).Id;
            DashboardId = Created<Dashboard>(Container.Resolve<IDashboardService>().Create("user/1", GroupId, new DashboardDto { Name = "Quarter", Guid = DashboardGuid })).Id;
            var kpis = Container.Resolve<IKpiService>();
            KpiGroupId = Created<DataConnectionDto>(kpis.CreateGroup("user/1", HubId, "Null", new DataConnectionDto { Name = "Targets", DataType = "Null", Culture = "en-US", Properties = new Dictionary<string, string>() })).Id;
            // Indexes are waited on before the KPI is created, before it is related to the
            // dashboard and before the API starts, so each later step and every test sees current
            // index results.
            WaitForIndexes();
            KpiId = Created<KpiDto>(kpis.CreateKpi("user/1", HubId, new KpiDto { Name = "Revenue", GroupId = KpiGroupId, Properties = new Dictionary<string, string> { { "Visualization", "none" }, { "ValueFormat", "N0" } }, Views = new Dictionary<string, DataViewDto>() })).Id;
            WaitForIndexes();
            kpis.AddRelatedDashboard("user/1", KpiGroupId, KpiId, DashboardId, 0);
            WaitForIndexes();
            // Starts the REST API on port 9011 with no extra settings; the WebApp constructor
            // blocks until the API answers.
            Api = new WebApp(this, 9011, new Dictionary<string, string>());
        }

        public string Token()
        {
            // Each call generates a new token for the seeded user, to be sent in the des-token
            // header.
            return Container.Resolve<IAuthenticationTokenService>().Generate(UserName);
        }

        public new void Dispose()
        {
            // The API is stopped before the core server it runs against.
            Api.Dispose();
            base.Dispose();
        }
    }

    [CollectionDefinition("web api")]
    public class WebApiCollection : ICollectionFixture<WebApiServer>
    {
    }

    // The REST API at / of a copy of its folder (see HostedApp), and a client for it.
    public class WebApp : IDisposable
    {
        private readonly HostedApp _app;
        public readonly string Url;

        public WebApp(CoreServer server, int port, IDictionary<string, string> settings)
        {
            _app = new HostedApp(server, "Velrania.Server.WebApi", new string[0], port, "/", settings);
            Url = "http://127.0.0.1:" + port;
            // Pings up to 120 times, a second apart (about two minutes), while no answer comes
            // back, which shows as Status 0. Any HTTP status, even an error, ends the wait.
            for (var i = 0; i < 120 && Send("GET", "/api/ping").Status == 0; i++)
                Thread.Sleep(1000);
        }

        public class Answer
        {
            public int Status;
            public string ContentType;
            public string Location;
            /// <summary>
            /// Starts empty, so Text gives "" when nothing came back.
            /// </summary>
            public byte[] Body = new byte[0];

            public string Text
            {
                get { return Encoding.UTF8.GetString(Body); }
            }
        }

        public Answer Send(string method, string path, string token = null, string contenttype = null, byte[] body = null, IDictionary<string, string> headers = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url + path);
            request.Method = method;
            // Redirects are not followed, so tests can check the status and the Location header
            // themselves.
            request.AllowAutoRedirect = false;
            request.Timeout = 120000;
            request.Accept = "application/json";
            if (token != null)
                request.Headers["des-token"] = token;
            foreach (var header in headers ?? new Dictionary<string, string>())
                request.Headers[header.Key] = header.Value;
            if (body != null)
            {
                request.ContentType = contenttype;
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            // When HostedApp.Answer yields no response, the result is an Answer with Status 0,
            // which the startup wait relies on.
            var response = HostedApp.Answer(request);
            if (response == null)
                return new Answer();
            using (response)
            using (var memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                return new Answer { Status = (int)response.StatusCode, ContentType = response.ContentType, Location = response.Headers["Location"], Body = memory.ToArray() };
            }
        }

        public void Dispose()
        {
            _app.Dispose();
        }
    }
}
