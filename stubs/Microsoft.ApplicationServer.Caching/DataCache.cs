// Stand-in for Microsoft.ApplicationServer.Caching (AppFabric / Azure caching client): named caches held in
// this process, each item kept until its timeout ends; the discovery and security settings name no server here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Microsoft.ApplicationServer.Caching
{
	public class DataCacheAutoDiscoverProperty
	{
		public DataCacheAutoDiscoverProperty(bool enable, string identifier)
		{
			Enable = enable;
			Identifier = identifier;
		}

		public bool Enable { get; private set; }
		public string Identifier { get; private set; }
	}

	public class DataCacheSecurity
	{
		public DataCacheSecurity(string authorizationInfo)
		{
			AuthorizationInfo = authorizationInfo;
		}

		public string AuthorizationInfo { get; private set; }
	}

	public class DataCacheFactoryConfiguration
	{
		public DataCacheAutoDiscoverProperty AutoDiscoverProperty { get; set; }
		public DataCacheSecurity SecurityProperties { get; set; }
	}

	public class DataCacheFactory
	{
		public DataCacheFactory(DataCacheFactoryConfiguration configuration)
		{
		}

		public DataCache GetCache(string cacheName)
		{
			return new DataCache(cacheName);
		}
	}

	/// <summary>A named cache; every instance with the same name in this process shares the same items.</summary>
	public class DataCache
	{
		static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Entry>> caches =
			new ConcurrentDictionary<string, ConcurrentDictionary<string, Entry>>();

		readonly ConcurrentDictionary<string, Entry> items;

		class Entry
		{
			public object Value;
			public DateTime ExpiresUtc;
		}

		public DataCache(string cacheName)
		{
			items = caches.GetOrAdd(cacheName, n => new ConcurrentDictionary<string, Entry>());
		}

		public DataCache(string cacheName, string clientConfigurationName)
			: this(cacheName)
		{
		}

		public void Put(string key, object value, TimeSpan timeout)
		{
			var now = DateTime.UtcNow;
			items[key] = new Entry { Value = value, ExpiresUtc = timeout >= DateTime.MaxValue - now ? DateTime.MaxValue : now + timeout };
		}

		/// <summary>The item's value, or null when the key is absent or its timeout has ended.</summary>
		public object Get(string key)
		{
			Entry entry;
			if (!items.TryGetValue(key, out entry))
				return null;
			if (entry.ExpiresUtc > DateTime.UtcNow)
				return entry.Value;
			// Drops only the expired entry, not one put again meanwhile.
			((ICollection<KeyValuePair<string, Entry>>)items).Remove(new KeyValuePair<string, Entry>(key, entry));
			return null;
		}

		public bool Remove(string key)
		{
			Entry entry;
			return items.TryRemove(key, out entry);
		}

		public void Clear()
		{
			items.Clear();
		}
	}
}
