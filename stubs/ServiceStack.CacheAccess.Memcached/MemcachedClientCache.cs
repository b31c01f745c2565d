// Stand-in for ServiceStack v3's MemcachedClientCache (ServiceStack.CacheAccess.Memcached), which the served
// ServiceStack snapshot lacks: an ICacheClient over the EnyimMemcached client, talking to the memcached servers
// given as "host:port" (or "host") strings.
using System;
using System.Collections.Generic;
using System.Linq;
using Enyim.Caching;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;

namespace ServiceStack.CacheAccess.Memcached
{
	public class MemcachedClientCache : ICacheClient
	{
		readonly MemcachedClient client;

		public MemcachedClientCache(IEnumerable<string> hosts)
		{
			var config = new MemcachedClientConfiguration();
			foreach (var host in hosts)
				config.AddServer(host.Contains(":") ? host : host + ":11211");
			client = new MemcachedClient(config);
		}

		public bool Add<T>(string key, T value)
		{
			return client.Store(StoreMode.Add, key, value);
		}

		public bool Add<T>(string key, T value, DateTime expiresAt)
		{
			return client.Store(StoreMode.Add, key, value, expiresAt);
		}

		public bool Add<T>(string key, T value, TimeSpan expiresIn)
		{
			return client.Store(StoreMode.Add, key, value, expiresIn);
		}

		public bool Set<T>(string key, T value)
		{
			return client.Store(StoreMode.Set, key, value);
		}

		public bool Set<T>(string key, T value, DateTime expiresAt)
		{
			return client.Store(StoreMode.Set, key, value, expiresAt);
		}

		public bool Set<T>(string key, T value, TimeSpan expiresIn)
		{
			return client.Store(StoreMode.Set, key, value, expiresIn);
		}

		public bool Replace<T>(string key, T value)
		{
			return client.Store(StoreMode.Replace, key, value);
		}

		public bool Replace<T>(string key, T value, DateTime expiresAt)
		{
			return client.Store(StoreMode.Replace, key, value, expiresAt);
		}

		public bool Replace<T>(string key, T value, TimeSpan expiresIn)
		{
			return client.Store(StoreMode.Replace, key, value, expiresIn);
		}

		/// <summary>The stored value, or default(T) when the key is absent.</summary>
		public T Get<T>(string key)
		{
			object value;
			return client.TryGet(key, out value) && value is T ? (T)value : default(T);
		}

		/// <summary>Every key asked for, with default(T) for the ones not stored.</summary>
		public IDictionary<string, T> GetAll<T>(IEnumerable<string> keys)
		{
			var keylist = keys.ToList();
			var found = client.Get(keylist);
			var result = new Dictionary<string, T>();
			foreach (var key in keylist)
			{
				object value;
				result[key] = found.TryGetValue(key, out value) && value is T ? (T)value : default(T);
			}
			return result;
		}

		public void SetAll<T>(IDictionary<string, T> values)
		{
			foreach (var entry in values)
				Set(entry.Key, entry.Value);
		}

		public bool Remove(string key)
		{
			return client.Remove(key);
		}

		public void RemoveAll(IEnumerable<string> keys)
		{
			foreach (var key in keys)
				client.Remove(key);
		}

		/// <summary>A counter that is not stored yet starts at the amount added.</summary>
		public long Increment(string key, uint amount)
		{
			return (long)client.Increment(key, amount, amount);
		}

		/// <summary>A counter that is not stored yet starts at 0; memcached does not go below 0.</summary>
		public long Decrement(string key, uint amount)
		{
			return (long)client.Decrement(key, 0, amount);
		}

		public void FlushAll()
		{
			client.FlushAll();
		}

		public void Dispose()
		{
			client.Dispose();
		}
	}
}
