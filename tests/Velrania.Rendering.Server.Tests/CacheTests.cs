using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Velrania.Rendering.Common;
using Xunit;

namespace Velrania.Rendering.Server.Tests
{
    // A custom cache type as the settings name one (cache.type=custom, cache.custom=this type).
    public class DictionaryCache : Cache
    {
        private readonly ConcurrentDictionary<string, Tuple<DateTime, byte[]>> _items = new ConcurrentDictionary<string, Tuple<DateTime, byte[]>>();

        public override void Add(string key, byte[] data, DateTime expiration) { _items[key] = Tuple.Create(expiration, data); }
        public override void Remove(string key) { Tuple<DateTime, byte[]> item; _items.TryRemove(key, out item); }
        public override byte[] Get(string key, bool allowStale) { Tuple<DateTime, byte[]> item; return _items.TryGetValue(key, out item) && (allowStale || item.Item1 >= DateTime.Now) ? item.Item2 : null; }
        public override bool ContainsKey(string key) { return Get(key, false) != null; }
        public override void Purge() { }
        public override void PurgeAll() { _items.Clear(); }
        public override long GetSize() { return _items.Values.Sum(x => x.Item2.LongLength); }
        public override DateTime GetDate(string key) { return DateTime.Now; }
    }

    public class CacheTests
    {
        // File, memcached (Debian's, on its own port), AppFabric (the in-process stand-in) and
        // the custom type the factory loads by name each store an entry, return it and remove it.
        // SQL Server cannot run here. The file cache keeps an entry's expiry in its creation time,
        // which Mono cannot set, so its entries are read as stale ones are (as the cache handler does).
        [Fact]
        public void EachCacheTypeStoresAndReturnsAnEntry()
        {
            var dir = Path.Combine(Path.GetTempPath(), "velrania-cache-" + Guid.NewGuid().ToString("N"));
            var memcached = Process.Start(new ProcessStartInfo("memcached", "-u root -l 127.0.0.1 -p 11219") { UseShellExecute = false });
            try
            {
                RenderingHost.WaitFor(() => { using (new System.Net.Sockets.TcpClient("127.0.0.1", 11219)) return true; }, 10);
                var file = new FileSystemCache();
                file.SetParameters(new NameValueCollection { { "path", dir } });
                var mem = new MemcachedCache();
                mem.SetParameters(new NameValueCollection { { "servers", "127.0.0.1:11219" }, { "protocol", "Binary" } });
                var appfabric = new AzureCache();
                appfabric.SetParameters(new NameValueCollection { { "cachename", "default" } });
                var custom = CacheFactory.GetCache();
                Assert.IsType<DictionaryCache>(custom);

                foreach (var cache in new Cache[] { file, mem, appfabric, custom })
                {
                    var key = Cache.CreateKey("dashboard_", ".html", Guid.NewGuid());
                    var data = Encoding.UTF8.GetBytes("<div>" + cache.GetType().Name + "</div>");
                    cache.Add(key, data, TimeSpan.FromMinutes(5));
                    Assert.Equal(data, cache.Get(key, true));
                    cache.Remove(key);
                    Assert.Null(cache.Get(key, true));
                }
            }
            finally
            {
                memcached.Kill();
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }
    }
}
