using System;
using Microsoft.ApplicationServer.Caching;

namespace Velrania.Rendering.Common
{
    public class AzureCache : Cache
    {
        private string cacheName = null;
        private string endPoint = null;
        private string role = null;
        private string authorizationToken = null;
        private string configSection = null;
        private DataCache client = null;

        /// <summary>
        /// Gets the name of the cache.
        /// In Windows Azure your client/app is authorized to interact with a single secure cache.
        /// Use named regions to separate application objects in the one cache as needed.
        /// </summary>
        private string CacheName
        {
            get
            {
                if (cacheName == null)
                {
                    var name = Parameters["cachename"];
                    if (string.IsNullOrEmpty(name))
                        name = "default";
                    this.cacheName = name;
                }
                return cacheName;
            }
        }

        /// <summary>
        /// Gets the name of the end point as specified in the config.
        /// </summary>
        private string EndPoint
        {
            get
            {
                if (endPoint == null)
                {
                    endPoint = Parameters["endpoint"] ?? string.Empty;
                }
                return endPoint;
            }
        }

        /// <summary>
        /// Gets the role as specified in the config.
        /// </summary>
        private string Role
        {
            get
            {
                if (role == null)
                {
                    role = Parameters["role"] ?? string.Empty;
                }
                return role;
            }
        }

        /// <summary>
        /// Gets the authorization token as specified in the config.
        /// </summary>
        private string AuthorizationToken
        {
            get
            {
                if (authorizationToken == null)
                {
                    authorizationToken = Parameters["authtoken"] ?? string.Empty;
                }
                return authorizationToken;
            }
        }

        /// <summary>
        /// Gets the config section.
        /// </summary>
        private string ConfigSection
        {
            get
            {
                if (configSection == null)
                {
                    configSection = Parameters["configsection"] ?? string.Empty;
                }
                return configSection;
            }
        }

        /// <summary>
        /// Gets the client.
        /// </summary>
        private DataCache Client
        {
            get
            {
                if (client == null)
                {
                    if (!string.IsNullOrEmpty(ConfigSection))
                    {
                        // Deployed to Azure
                        client = new DataCache(CacheName, ConfigSection);
                    }
                    else if (!string.IsNullOrEmpty(Role))
                    {
                        // access is via Role
                        var config = new DataCacheFactoryConfiguration()
                        {
                            AutoDiscoverProperty = new DataCacheAutoDiscoverProperty(true, Role)
                        };
                        var fact = new DataCacheFactory(config);
                        client = fact.GetCache(CacheName);
                    }
                    else if (!(string.IsNullOrEmpty(EndPoint) || string.IsNullOrEmpty(AuthorizationToken)))
                    {
                        // access is via Authorization
                        var config = new DataCacheFactoryConfiguration()
                        {
                            AutoDiscoverProperty = new DataCacheAutoDiscoverProperty(true, EndPoint),
                            SecurityProperties = new DataCacheSecurity(AuthorizationToken)
                        };
                        var fact = new DataCacheFactory(config);
                        client = fact.GetCache(CacheName);
                    }
                    else
                    {
                        // create emulator instance, but needs to be setup. not working OOTB
                        client = new DataCache(CacheName);
                    }
                }
                return client;
            }
        }

        [Serializable]
        private class AzureCacheItem
        {
            public DateTime Created { get; set; }
            public DateTime Expiration { get; set; }
            public long Size { get; set; }
            public byte[] Data { get; set; }
        }

        public override void Add(string key, byte[] data, DateTime expiration)
        {
            // azure does not use expiration for item expiration - it uses absolute timeouts instead. workaround using AzureCacheItem

            var item = new AzureCacheItem();
            item.Created = DateTime.Now;
            item.Expiration = expiration;
            item.Size = data.Length;
            item.Data = data;

            var min = DateTime.Now;

            var max = expiration;

            // Put does not accept timespan.max
            var defaultTo = expiration - min;
            if (max <= DateTime.MaxValue.AddMinutes(-1))
                defaultTo = (expiration.AddMinutes(1) - min);
            
            Client.Put(key, item, defaultTo);
        }

        public override bool ContainsKey(string key)
        {
            var item = Client.Get(key) as AzureCacheItem;

            if (item != null)
            {
                return item.Expiration >= DateTime.Now;
            }
            return false;
        }

        public override byte[] Get(string key, bool allowStale)
        {
            var item = Client.Get(key) as AzureCacheItem;
            if (item != null &&
                (allowStale || item.Expiration >= DateTime.Now))
            {
                return item.Data;
            }
            return null;
        }

        public override DateTime GetDate(string key)
        {
            var item = Client.Get(key) as AzureCacheItem;
            if (item != null)
            {
                return item.Created;
            }
            return DateTime.MinValue;
        }

        public override long GetSize()
        {
            return 0;
        }

        public override void Purge()
        {
            // expiration is handled by Azure itself.
        }

        public override void PurgeAll()
        {
            Client.Clear();
        }

        public override void Remove(string key)
        {
            Client.Remove(key);
        }
    }
}
