/*
 * Stores cache entries on memcached servers through the Enyim client, wrapping each byte array in
 * a MemcachedItem that carries its own creation and expiration times. The protocol, server list,
 * client configuration and client are each built lazily on first use from the "protocol" and
 * "servers" parameters. They are then kept for the instance's lifetime, so parameters must be set
 * before the first cache call. Add gives memcached a lifetime one minute longer than the logical
 * expiration. Get, ContainsKey and GetDate read the wrapper and decide staleness themselves.
 */
using System;
using System.Net;
using Enyim.Caching;
using Enyim.Caching.Memcached;
using Enyim.Caching.Configuration;
using System.Linq;
using System.Collections.Generic;

namespace Velrania.Rendering.Common
{
    public class MemcachedCache : Cache
    {
        /// <summary>
        /// Port used when a server entry names none.
        /// </summary>
        private int DefaultMemcachedPort = 11211;
        private MemcachedProtocol? protocol = null;
        private IList<IPEndPoint> servers = null;
        private MemcachedClientConfiguration config = null;
        private MemcachedClient client = null;

        private MemcachedProtocol Protocol
        {
            get
            {
                // Parsed once from the "protocol" parameter, ignoring case, and cached in the
                // nullable field.
                if (!protocol.HasValue)
                {
                    var prot = MemcachedProtocol.Binary;
                    Enum.TryParse(Parameters["protocol"], true, out prot);
                    protocol = prot;
                }
                return protocol.Value;
            }
        }

        private IList<IPEndPoint> Servers
        {
            get
            {
                if (servers == null)
                {
                    servers = GetServersFromString(Parameters["servers"]);
                }
                return servers;
            }
        }

        /// <summary>
        /// The value is a comma-separated list. A missing or empty parameter yields an empty list,
        /// and a malformed entry throws and aborts the whole parse.
        /// </summary>
        private IList<IPEndPoint> GetServersFromString(string serversStr)
        {
            var servers = new List<IPEndPoint>();
            if (!string.IsNullOrEmpty(serversStr))
            {
                var tokens = serversStr.Split(new char[] { ',' });
                foreach (var token in tokens)
                {
                    var server = GetServerEndPointFromString(token);
                    servers.Add(server);
                }
            }
            return servers;
        }

        private IPEndPoint GetServerEndPointFromString(string serverStr)
        {
            var port = DefaultMemcachedPort;
            byte[] ip;
            if (serverStr.StartsWith("[") && serverStr.Contains("]"))
            {
                // ipv6 with possible port
                var closingBracket = serverStr.IndexOf(']');
                var ipWoBrackets = serverStr.Substring(1, closingBracket - 1);
                ip = IPAddress.Parse(ipWoBrackets).GetAddressBytes();
                serverStr = serverStr.Substring(closingBracket + 1);
                if (serverStr.StartsWith(":"))
                {
                    int.TryParse(serverStr.Substring(1), out port);
                }
            }
            else if (serverStr.Count(c => c == ':') > 1)
            {
                // ipv6 without port
                ip = IPAddress.Parse(serverStr).GetAddressBytes();
            }
            else
            {
                // ipv4 with maybe port
                var tokens = serverStr.Split(new char[] { ':' });
                var ipPartStrs = tokens[0].Split(new char[] { '.' });
                // Each dotted part is parsed as a byte, so only numeric IPv4 addresses are
                // accepted here. A host name fails in byte.Parse.
                ip = ipPartStrs.Select(s => byte.Parse(s)).ToArray();
                if (tokens.Length > 1)
                {
                    int.TryParse(tokens[1], out port);
                }
            }
            return new IPEndPoint(new IPAddress(ip), port);
        }

        private MemcachedClientConfiguration Config
        {
            get
            {
                if (config == null)
                {
                    // Built once from Protocol and Servers.
                    config = new MemcachedClientConfiguration() { Protocol = Protocol };
                    foreach (var server in Servers)
                        config.Servers.Add(server);
                }
                return config;
            }
        }

        private MemcachedClient Client
        {
            get
            {
                if (client == null)
                {
                    // Created once and reused for every call on this instance.
                    client = new MemcachedClient(Config);
                    client.NodeFailed += Client_NodeFailed;
                }
                return client;
            }
        }

        private void Client_NodeFailed(IMemcachedNode node)
        {
        }

        /// <summary>
        /// Wraps the data with its own Expiration, because staleness is checked by this class and
        /// not by memcached.
        /// </summary>
        [Serializable]
        private class MemcachedItem
        {
            public DateTime Created { get; set; }
            public DateTime Expiration { get; set; }
            public long Size { get; set; }
            public byte[] Data { get; set; }
        }

        public override void Add(string key, byte[] data, DateTime expiration)
        {
            // enyim does not use expiration for item expiration - it uses absolute timeouts instead. workaround using MemcachedItem

            var item = new MemcachedItem();
            item.Created = DateTime.Now;
            item.Expiration = expiration;
            item.Size = data.Length;
            item.Data = data;

            // Store does not accept timespan.max
            var defaultTo = expiration;
            // Adding a minute would overflow when expiration is within a minute of
            // DateTime.MaxValue. Example: an expiration of 12:00 is stored until 12:01, so Get
            // with allowStale can still return the entry for one minute after it goes stale.
            if (expiration <= DateTime.MaxValue.AddMinutes(-1))
                defaultTo = expiration.AddMinutes(1);

            // StoreMode.Set overwrites an existing key. A false result becomes an exception naming
            // the key.
            var result = Client.Store(StoreMode.Set, key, item, defaultTo);
            if (!result)
                throw new Exception(String.Format("Failed to write key {0} to memcached.", key));
        }

        public override bool ContainsKey(string key)
        {
            var item = Client.Get<MemcachedItem>(key);

            if (item != null)
            {
                // An expiration equal to now still counts as valid.
                return item.Expiration >= DateTime.Now;
            }
            return false;
        }

        public override byte[] Get(string key, bool allowStale)
        {
            var item = Client.Get<MemcachedItem>(key);
            if (item != null &&
                (allowStale || item.Expiration >= DateTime.Now))
            {
                // With allowStale, data past its expiration is returned for as long as memcached
                // still holds it.
                return item.Data;
            }
            return null;
        }

        public override DateTime GetDate(string key)
        {
            var item = Client.Get<MemcachedItem>(key);
            if (item != null)
            {
                // Created is the time of Add. DateTime.MinValue is returned when the key is
                // missing or evicted.
                return item.Created;
            }
            return DateTime.MinValue;
        }

        public override long GetSize()
        {
            // Size is not tracked, so MaxSize has no effect on this cache.
            return 0;
        }

        /// <summary>
        /// Nothing to do, because memcached drops items once the lifetime given in Add runs out.
        /// </summary>
        public override void Purge()
        {
            // expiration is handled by enyim
        }

        public override void PurgeAll()
        {
            // FlushAll clears every item on the configured servers, including keys this cache did
            // not write.
            Client.FlushAll();
        }

        public override void Remove(string key)
        {
            Client.Remove(key);
        }
    }
}
