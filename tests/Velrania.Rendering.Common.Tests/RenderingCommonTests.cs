/*
 * Each test gets its own temporary cache directory, which Dispose removes. CacheFor clears the
 * static config and cache singletons by reflection, then installs a request with the new settings,
 * so CacheFactory builds a cache from them instead of reusing an earlier one. The memcached test
 * starts a real server on the IPv6 loopback and polls until it accepts connections. The request
 * tests round-trip an InterDomainData through BinarySerializer and compare cache keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Velrania.Rendering.Common.Tests
{
    // The rendering common parts that need no WPF window: the cache the rendering server, service and
    // viewer share, and the request that travels between them.
    public class RenderingCommonTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets a directory
        /// named by a new GUID.
        /// </summary>
        readonly string baseDir = Path.Combine(Path.GetTempPath(), "velrania-cache-" + Guid.NewGuid().ToString("N"));

        // The service and the viewer take their cache settings from the first request they see, as here;
        // each test starts from a process that has seen none.
        Cache CacheFor(NameValueCollection settings)
        {
            // Both singletons must be cleared before InterDomainData is set. Otherwise GetCache
            // could return the cache built for a previous test with other settings.
            typeof(CacheConfig).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(CacheFactory).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            CacheConfig.InterDomainData = new InterDomainData { CacheBaseDir = baseDir, CacheSettings = settings };
            return CacheFactory.GetCache();
        }

        public void Dispose()
        {
            // The directory exists only if a file cache wrote into it, hence the check before the
            // recursive delete.
            if (Directory.Exists(baseDir))
                Directory.Delete(baseDir, true);
        }

        [Fact]
        public void FileCacheStoresServesAndRemovesAnImage()
        {
            // The relative file path "vcache" is resolved under the base directory, as the
            // File.Exists check below expects.
            var cache = CacheFor(new NameValueCollection { { "cache.enabled", "true" }, { "cache.file.path", "vcache" } });
            var key = Cache.CreateKey("dbpanelcontent_Panel0_", ".png", "dashboard", 800, 600);
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

            cache.Add(key, png, TimeSpan.FromMinutes(1));

            Assert.True(File.Exists(Path.Combine(baseDir, "vcache", key)));
            Assert.Equal(png, cache.Get(key, true));
            cache.Remove(key);
            // After Remove, Get finds nothing and returns null.
            Assert.Null(cache.Get(key, true));
        }

        [Theory]
        [InlineData(null, typeof(FileSystemCache))]
        [InlineData("file", typeof(FileSystemCache))]
        [InlineData("memcached", typeof(MemcachedCache))]
        [InlineData("azure", typeof(AzureCache))]
        [InlineData("none", typeof(NullCache))]
        // A type named without its type setting gives no cache rather than none at all.
        [InlineData("mine", typeof(NullCache))]
        public void CacheTypeSettingChoosesTheCache(string type, Type expected)
        {
            // Each case enables the cache. Only the type setting varies, and leaving it out falls
            // back to the file cache.
            var settings = new NameValueCollection { { "cache.enabled", "true" } };
            if (type != null)
                settings.Add("cache.type", type);
            // A type of the deployment's own is named by its own setting.
            settings.Add("cache.none", typeof(NullCache).AssemblyQualifiedName);

            Assert.IsType(expected, CacheFor(settings));
        }

        // A memcached server may be named by its IPv6 address, in brackets when a port follows.
        [Fact]
        public void MemcachedCacheReachesAServerNamedByItsIPv6Address()
        {
            // Starts a local memcached bound to ::1 on port 11218.
            var memcached = Process.Start(new ProcessStartInfo("memcached", "-u root -l ::1 -p 11218") { UseShellExecute = false });
            try
            {
                // Up to 50 refused connections are retried 100 ms apart, about five seconds in
                // all. On the 51st failure the filter no longer matches and the SocketException
                // ends the test.
                for (var tries = 0; ; tries++)
                    try { using (var probe = new TcpClient(AddressFamily.InterNetworkV6)) probe.Connect(IPAddress.IPv6Loopback, 11218); break; }
                    catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
                var cache = new MemcachedCache();
                // The brackets separate the IPv6 address from the port that follows it.
                cache.SetParameters(new NameValueCollection { { "servers", "[::1]:11218" } });
                var key = Cache.CreateKey("dashboard_", ".html", Guid.NewGuid());
                var data = new byte[] { 1, 2, 3 };

                cache.Add(key, data, TimeSpan.FromMinutes(5));

                Assert.Equal(data, cache.Get(key, true));
            }
            finally
            {
                // Kill runs in finally, so the server is stopped even when an assertion fails.
                memcached.Kill();
            }
        }

        [Fact]
        public void RequestCrossesProcessesThroughBinaryFormatter()
        {
            var idd = new InterDomainData
            {
                XamlFile = "sales",
                DeliveryMode = DeliveryMode.DynamicHtml,
                Layout = Layout.New,
                Token = "",
                RootPanel = "",
                BrowserUserAgent = "Mozilla/5.0",
                Width = 1281,
                Height = 583,
                Filters = new Dictionary<string, string> { { "Region", "West" } },
                CacheSettings = new NameValueCollection { { "cache.enabled", "true" } },
                ImageData = new List<DashboardImage> { new DashboardImage("panel.png", new byte[] { 1, 2, 3 }) },
                Data = "<div id=\"DashboardLayout\"></div>"
            };

            // The request goes to bytes and back, as it would between processes.
            var back = BinarySerializer.Deserialize<InterDomainData>(BinarySerializer.Serialize(idd));

            // DynamicHtml is expected to come back as HTML5 and Layout.New as Auto, so these two
            // values do not survive unchanged.
            Assert.Equal(DeliveryMode.HTML5, back.DeliveryMode);
            Assert.Equal(Layout.Auto, back.Layout);
            Assert.Equal("West", back.Filters["Region"]);
            Assert.Equal("true", back.CacheSettings["cache.enabled"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.ImageData[0].Data);
            Assert.Equal(idd.Data, back.Data);
            // The same request gives the same cache key on both sides.
            back.CacheValid = idd.CacheValid = true;
            Assert.Equal(Cache.CreateKey("", ".png", idd.CreateCacheKey()), Cache.CreateKey("", ".png", back.CreateCacheKey()));
        }

        [Theory]
        [InlineData("true")]
        [InlineData("1")]
        public void CacheEnabledAsTheCacheReadsItGivesTheSameKeyTwice(string enabled)
        {
            // "true" and "1" are both expected to enable the cache.
            var idd = new InterDomainData
            {
                XamlFile = "sales", Token = "", RootPanel = "", BrowserUserAgent = "Mozilla/5.0", CacheValid = true,
                Filters = new Dictionary<string, string>(),
                CacheSettings = new NameValueCollection { { "cache.enabled", enabled } }
            };

            Assert.True(CacheFor(idd.CacheSettings).IsEnabled);
            // Two key computations from one unchanged request must agree.
            Assert.Equal(Cache.CreateKey("", ".png", idd.CreateCacheKey()), Cache.CreateKey("", ".png", idd.CreateCacheKey()));
        }
    }
}
