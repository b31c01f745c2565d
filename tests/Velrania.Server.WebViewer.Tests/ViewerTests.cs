/*
 * Builds one shared test fixture that runs the core server and the web viewer side by side over
 * HTTP. The constructor first seeds the store through the core services: a user with a password, a
 * guest user, and a hub holding a dashboard group, a dashboard, a KPI group and a KPI related to
 * that dashboard. It then hosts the viewer on port 9012 and polls it until it answers. Tests use
 * Send for raw requests, Cookie to read response cookies and Login to get an auth token. Settings
 * changes instance settings and hands back an object that writes the previous values back when
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;
using Autofac;
using Newtonsoft.Json.Linq;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Service.Tests;
using Xunit;

namespace Velrania.Server.WebViewer.Tests
{
    // The core server over HTTP, and the viewer as its users run it: a copy of its folder, its
    // Web.config pointed at the core server's store, instance and key, served at /viewer by the
    // xsp4 stand-in. A user with a password who owns a hub with a dashboard and a KPI related to
    // it, and the guest user.
    public class ViewerServer : CoreServer, IDisposable
    {
        public const string Password = "s3cret!";
        public readonly string Viewer = "http://127.0.0.1:9012/viewer/";
        /// <summary>
        /// The random suffix makes the user name, and on the next line the hub name, differ on each
        /// fixture instance.
        /// </summary>
        public readonly string UserName = "jdoe" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string Hub = "Sales " + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string DashboardGuid = Guid.NewGuid().ToString("N");
        public readonly string KpiId;
        private readonly HostedApp _app;

        public ViewerServer() : base(true)
        {
            var users = Container.Resolve<IUserService>();
            var user = Created<UserDto>(users.Create("user/1", new UserDto { Username = UserName, Email = UserName + "@example.org", Name = "J Doe" }, true));
            users.SetPassword("user/1", user.Id, Password.ToSecureString());
            users.Create("user/1", new UserDto { Username = "guest", Email = "guest@example.org", Name = "Guest" }, true);
            var hub = Created<HubDto>(Container.Resolve<IHubService>().Create("user/1", user.Id, new HubDto { Name = Hub }, 5, 5)).Id;
            var group = Created<DashboardGroupDto>(Container.Resolve<IDashboardGroupService>().Create("user/1", hub, new DashboardGroupDto { Name = "Finance" }));
            var dashboard = Created<Dashboard>(Container.Resolve<IDashboardService>().Create("user/1", group.Id, new DashboardDto { Name = "Quarter", Guid = DashboardGuid }));
            var kpis = Container.Resolve<IKpiService>();
            var kpigroup = Created<DataConnectionDto>(kpis.CreateGroup("user/1", hub, "Null", new DataConnectionDto { Name = "Targets", DataType = "Null", Culture = "en-US", Properties = new Dictionary<string, string>() }));
            // Each WaitForIndexes sits between a write and the next call that refers to what was
            // just written.
            WaitForIndexes();
            var kpi = Created<KpiDto>(kpis.CreateKpi("user/1", hub, new KpiDto { Name = "Revenue", GroupId = kpigroup.Id, Properties = new Dictionary<string, string> { { "Visualization", "none" }, { "ValueFormat", "n0" } }, Views = new Dictionary<string, DataViewDto>() }));
            KpiId = kpi.Id;
            WaitForIndexes();
            kpis.AddRelatedDashboard("user/1", kpigroup.Id, kpi.Id, dashboard.Id, 0);
            WaitForIndexes();

            // The port and the "/viewer" path must agree with the Viewer address that Send builds
            // its URLs from.
            _app = new HostedApp(this, "Velrania.Server.WebViewer", new[] { "Content" }, 9012, "/viewer", new Dictionary<string, string>());
            // The first request starts the application (its container and the store's client).
            for (var i = 0; i < 120; i++, Thread.Sleep(1000))
            {
                try
                {
                    if (Send(HttpMethod.Get, "css?page=login").StatusCode == HttpStatusCode.OK)
                        return;
                }
                catch (Exception)
                {
                }
            }
            throw new Exception("The viewer did not answer.");
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string cookies = null, IDictionary<string, string> form = null, IDictionary<string, string> headers = null)
        {
            // With redirects off, tests see the redirect status and its headers themselves. With
            // UseCookies off, cookies travel only through the cookies argument, so no state
            // carries from one call to the next.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(2) })
            {
                var request = new HttpRequestMessage(method, Viewer + path);
                if (cookies != null)
                    request.Headers.Add("Cookie", cookies);
                foreach (var header in headers ?? new Dictionary<string, string>())
                    request.Headers.Add(header.Key, header.Value);
                if (form != null)
                    request.Content = new FormUrlEncodedContent(form);
                var response = client.SendAsync(request).Result;
                // The content is buffered before the client is disposed, so callers can still read
                // the body afterwards.
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        public static string Cookie(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            if (!response.Headers.TryGetValues("Set-Cookie", out values))
                return null;
            // Splits on commas, keeps each cookie's part before the first semicolon and takes the
            // last one with a matching name. For example, "A=1; path=/, B=2; HttpOnly" with name
            // "B" yields "B=2", so the method returns "2".
            var cookie = values.SelectMany(x => x.Split(',')).Select(x => x.Split(';')[0].Trim()).LastOrDefault(x => x.StartsWith(name + "="));
            return cookie == null ? null : cookie.Substring(name.Length + 1);
        }

        public string Login()
        {
            // Returns null if the response sets no VELRANIA_AUTH_TOKEN cookie.
            return Cookie(Send(HttpMethod.Get, "kpis?user=" + UserName + "&pass=" + Uri.EscapeDataString(Password)), "VELRANIA_AUTH_TOKEN");
        }

        // Sets instance settings for the length of a test, as the control panel would.
        public IDisposable Settings(IDictionary<string, string> values)
        {
            // Writes the given keys into the instance settings document and returns the values
            // they held before, with null for keys that were absent. Applying that result again
            // therefore puts the old values back; a key that was absent stays present with a null
            // value.
            Func<IDictionary<string, string>, IDictionary<string, string>> apply = update =>
            {
                using (var session = Store.OpenSession())
                {
                    var settings = session.Load<Instance>(SettingsUtil.INSTANCE_ID).Settings;
                    var old = update.Keys.ToDictionary(k => k, k => settings.ContainsKey(k) ? settings[k] : null);
                    foreach (var value in update)
                        settings[value.Key] = value.Value;
                    session.SaveChanges();
                    return old;
                }
            };
            // The new values take effect at once; only restoring them waits for Dispose.
            return new Restore(apply, apply(values));
        }

        private class Restore : IDisposable
        {
            private readonly Func<IDictionary<string, string>, IDictionary<string, string>> _apply;
            private readonly IDictionary<string, string> _old;

            public Restore(Func<IDictionary<string, string>, IDictionary<string, string>> apply, IDictionary<string, string> old)
            {
                _apply = apply;
                _old = old;
            }

            public void Dispose()
            {
                _apply(_old);
            }
        }

        /// <summary>
        /// Because the class lists IDisposable itself, this method, not the base one, serves
        /// interface calls. It stops the hosted viewer before the core server shuts down.
        /// </summary>
        public new void Dispose()
        {
            _app.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("viewer")] share one ViewerServer instance, built once for
    /// the whole collection.
    /// </summary>
    [CollectionDefinition("viewer")]
    public class ViewerCollection : ICollectionFixture<ViewerServer>
    {
    }
}
