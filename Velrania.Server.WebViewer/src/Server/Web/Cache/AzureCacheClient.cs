/*
 * Backs ServiceStack's ICacheClient with an AppFabric / Azure named cache. The cache is found by
 * auto-discovery under the role name (in-role cache) or else the endpoint (a cache service), with
 * the authorization token as its security setting. An item stored without an expiry stays until
 * it is removed. Add and Replace look the key up first; counters are kept as long values and
 * changed under a lock held by this client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ApplicationServer.Caching;
using ServiceStack.CacheAccess;

namespace Velrania.Server.Web.Cache
{
	public class AzureCacheClient : ICacheClient
	{
		private readonly DataCache _cache;
		private readonly object _countermutex = new object();

		public AzureCacheClient(string cachename, string role, string endpoint, string authtoken)
		{
			var config = new DataCacheFactoryConfiguration
			{
				AutoDiscoverProperty = new DataCacheAutoDiscoverProperty(true, role ?? endpoint),
				SecurityProperties = new DataCacheSecurity(authtoken)
			};

			_cache = new DataCacheFactory(config).GetCache(cachename);
		}

		private static TimeSpan Until(DateTime expiresAt)
		{
			return expiresAt.ToUniversalTime() - DateTime.UtcNow;
		}

		public bool Add<T>(string key, T value)
		{
			return Add(key, value, TimeSpan.MaxValue);
		}

		public bool Add<T>(string key, T value, DateTime expiresAt)
		{
			return Add(key, value, Until(expiresAt));
		}

		public bool Add<T>(string key, T value, TimeSpan expiresIn)
		{
			if (_cache.Get(key) != null)
			{
				return false;
			}

			_cache.Put(key, value, expiresIn);
			return true;
		}

		public bool Set<T>(string key, T value)
		{
			return Set(key, value, TimeSpan.MaxValue);
		}

		public bool Set<T>(string key, T value, DateTime expiresAt)
		{
			return Set(key, value, Until(expiresAt));
		}

		public bool Set<T>(string key, T value, TimeSpan expiresIn)
		{
			_cache.Put(key, value, expiresIn);
			return true;
		}

		public bool Replace<T>(string key, T value)
		{
			return Replace(key, value, TimeSpan.MaxValue);
		}

		public bool Replace<T>(string key, T value, DateTime expiresAt)
		{
			return Replace(key, value, Until(expiresAt));
		}

		public bool Replace<T>(string key, T value, TimeSpan expiresIn)
		{
			if (_cache.Get(key) == null)
			{
				return false;
			}

			_cache.Put(key, value, expiresIn);
			return true;
		}

		public T Get<T>(string key)
		{
			var value = _cache.Get(key);
			return value is T ? (T)value : default(T);
		}

		public IDictionary<string, T> GetAll<T>(IEnumerable<string> keys)
		{
			return keys.Distinct().ToDictionary(k => k, k => Get<T>(k));
		}

		public void SetAll<T>(IDictionary<string, T> values)
		{
			foreach (var entry in values)
			{
				Set(entry.Key, entry.Value);
			}
		}

		public bool Remove(string key)
		{
			return _cache.Remove(key);
		}

		public void RemoveAll(IEnumerable<string> keys)
		{
			foreach (var key in keys)
			{
				_cache.Remove(key);
			}
		}

		public long Increment(string key, uint amount)
		{
			return Change(key, amount);
		}

		public long Decrement(string key, uint amount)
		{
			return Change(key, -(long)amount);
		}

		/// <summary>
		/// A counter that is not stored yet starts at 0.
		/// </summary>
		private long Change(string key, long amount)
		{
			lock (_countermutex)
			{
				var value = Get<long>(key) + amount;
				_cache.Put(key, value, TimeSpan.MaxValue);
				return value;
			}
		}

		public void FlushAll()
		{
			_cache.Clear();
		}

		public void Dispose()
		{
		}
	}
}
