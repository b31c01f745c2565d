using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Autofac;
using Velrania.Rendering.Common;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Xunit;

namespace Velrania.Rendering.Server.Tests
{
    [Collection("rendering")]
    public class RenderingServerTests
    {
        private readonly RenderingHost _host;

        public RenderingServerTests(RenderingHost host)
        {
            _host = host;
        }

        private string Dashboard(string name, string definition)
        {
            var hub = _host.CreateHub();
            var group = (DashboardGroupDto)_host.Container.Resolve<IDashboardGroupService>().Create("user/1", hub, new DashboardGroupDto { Name = "Finance" });
            var guid = Guid.NewGuid().ToString("N");
            _host.Container.Resolve<IDashboardService>().Create("user/1", group.Id, new DashboardDto { Name = name, Guid = guid, DefinitionString = definition });
            _host.WaitForIndexes();
            return guid;
        }

        // No device and no nojs gives the shell page, its placeholders filled from the request.
        [Fact]
        public void ShellPageFillsTheTemplateFromTheRequest()
        {
            var response = RenderingHost.Get("Renderer?xaml=Quarter&token=t0k&bg=123456&width=800");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.StartsWith("text/html", response.ContentType);
            var page = RenderingHost.Text(response);

            Assert.DoesNotContain("{--", page);
            Assert.Contains("params[\"xaml\"] = \"quarter\";", page);
            Assert.Contains("params[\"token\"] = \"t0k\";", page);
            Assert.Contains("background-color: #123456", page);
            Assert.Contains("var overridewidth=800;", page);
            Assert.DoesNotContain("overrideheight", page);
            Assert.Contains("loadDashboard(\"Renderer\", \"POST\"", page);
            Assert.Matches("src=\"JsCache.axd\\?set=base&version=[0-9]{15,}\"", page);
            Assert.Matches("href=\"/main.css\\?v=[^\"]+\"", page);
        }

        // A dashboard path keeps its ampersand and quotes in the page's script, and a query
        // item without a value is passed over.
        [Fact]
        public void ShellPageKeepsTheRequestsValuesAsText()
        {
            var response = RenderingHost.Get("Renderer?xaml=" + Uri.EscapeDataString("Sales & \"Ops\"") + "&embedded");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var page = RenderingHost.Text(response);
            Assert.Contains("params[\"xaml\"] = \"sales & \\\"ops\\\"\";", page);
        }

        // The base set in its order from the assembly's resources, gzip when accepted; admin and html5 their own lists.
        [Fact]
        public void JsBundlesConcatenateTheSetsScripts()
        {
            var response = RenderingHost.Get("JsCache.axd?set=base");
            Assert.Equal("application/javascript", response.ContentType);
            var plain = RenderingHost.Text(response);
            var order = new[] { "jQuery JavaScript Library v1.9.1", "jQuery Migrate - v", "jQuery JSON plugin", "the jqplugin", "the jquery.center", "jQuery plugin collection", "product's plugins.js", "Coolite Inc.", "for MDetect", "modernizr v3", "for Response.js", "dashboard client script" };
            var positions = order.Select(x => plain.IndexOf(x, StringComparison.Ordinal)).ToArray();
            Assert.DoesNotContain(-1, positions);
            Assert.Equal(positions.OrderBy(x => x), positions);

            var gzip = RenderingHost.Get("JsCache.axd?set=base", "gzip");
            Assert.Equal("gzip", gzip.Headers["Content-Encoding"]);
            using (var unzip = new StreamReader(new GZipStream(gzip.GetResponseStream(), CompressionMode.Decompress)))
                Assert.Equal(plain, unzip.ReadToEnd());

            // A client that takes only deflate gets the plain body.
            var deflate = RenderingHost.Get("JsCache.axd?set=base", "deflate");
            Assert.Null(deflate.Headers["Content-Encoding"]);
            Assert.Equal(plain, RenderingHost.Text(deflate));

            var admin = RenderingHost.Text(RenderingHost.Get("JsCache.axd?set=admin"));
            Assert.Contains("$.xml", admin);
            Assert.DoesNotContain("Modernizr", admin);

            // The html5 set comes from the HTML5 renderers' assembly.
            Assert.Contains("function swapDiv(", RenderingHost.Text(RenderingHost.Get("JsCache.axd?set=html5")));
        }

        // The page's bundle URLs serve the assets' style sheets, the main one in its order.
        [Fact]
        public void CssBundlesServeTheAssetsStyleSheets()
        {
            var page = RenderingHost.Text(RenderingHost.Get("Renderer"));
            var main = Regex.Match(page, "href=\"/(main.css\\?v=[^\"]+)\"").Groups[1].Value;
            var response = RenderingHost.Get(main);
            Assert.StartsWith("text/css", response.ContentType);
            var css = RenderingHost.Text(response);
            var order = new[] { "#dashboard{", ".spinner{", ".timenavigator{", ".popup{", ".scrollbar{", ".control{" };
            var positions = order.Select(x => css.IndexOf(x, StringComparison.Ordinal)).ToArray();
            Assert.DoesNotContain(-1, positions);
            Assert.Equal(positions.OrderBy(x => x), positions);
            Assert.Equal("#dashboard{width:100%}", RenderingHost.Text(RenderingHost.Get(Regex.Match(page, "href=\"/(mobile.css\\?v=[^\"]+)\"").Groups[1].Value)));
        }

        // An entry of the app's file cache comes back under cache/ and vcache/; a missing key is 404.
        [Fact]
        public void CachedObjectsAreServedByKey()
        {
            var cache = new FileSystemCache();
            cache.SetParameters(new NameValueCollection { { "path", Path.Combine(_host.AppDir, "App_Data", "cache") } });
            var key = Cache.CreateKey("dashboard_", ".png", Guid.NewGuid());
            var data = Encoding.ASCII.GetBytes("png " + key);
            cache.Add(key, data, DateTime.Now.AddMinutes(20));

            foreach (var path in new[] { "cache/", "vcache/" })
            {
                var response = RenderingHost.Get(path + key);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("image/png", response.ContentType);
                Assert.Equal("png " + key, RenderingHost.Text(response));
            }
            Assert.Equal(HttpStatusCode.NotFound, RenderingHost.Get("cache/" + Cache.CreateKey("dashboard_", ".png", Guid.NewGuid())).StatusCode);
        }

        // The rendering server asks the service for the manifest over Lidgren; the service reads the user's dashboards from the
        // store; the server turns the XML into HTML with scripts/Manifest.xslt.
        [Fact]
        public void ManifestPageListsTheUsersDashboards()
        {
            var guid = Dashboard("Quarter", null);
            var token = _host.Container.Resolve<IAuthenticationTokenService>().Generate("admin");

            var response = RenderingHost.Get("Manifest?token=" + token);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.StartsWith("text/html", response.ContentType);
            var page = RenderingHost.Text(response);
            Assert.Contains("<a href=\"Renderer?xaml=" + guid + "\">Quarter</a>", page);
        }

        // With no rendering service answering, the server is left out and the request ends in 503.
        [Fact]
        public void RequestsEndIn503WhenNoRenderingServiceAnswers()
        {
            var response = RenderingHost.Get("nosvc/Manifest");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            Assert.Equal("Could not contact a rendering server.", RenderingHost.Text(response));
        }

        // A dashboard request goes to the service, which loads the definition from the store
        // and queues it for the viewer pool; with no viewer to take it, the queue times it out and
        // the error comes back through the rendering server.
        [Fact]
        public void DashboardRequestsQueueForTheViewerPool()
        {
            var guid = Dashboard("Queued", "<VelraniaDashboard Version=\"3.0\"><DashboardTitle>Queued</DashboardTitle></VelraniaDashboard>");
            var token = _host.Container.Resolve<IAuthenticationTokenService>().Generate("admin");

            var watch = Stopwatch.StartNew();
            var response = RenderingHost.Get("Renderer?device=desktop&xaml=" + guid + "&token=" + token);

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("Request timed out (2 seconds waiting for a process).", RenderingHost.Text(response));
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2));

            // Without a token the service asks the store for a guest token, which the licence refuses.
            var guest = RenderingHost.Get("Renderer?device=desktop&xaml=" + guid);
            Assert.Equal(HttpStatusCode.Forbidden, guest.StatusCode);
        }
    }
}
