/*
 * Cache client that stores nothing. It is registered when caching is disabled, so code written
 * against ICacheClient runs unchanged but every read misses.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ServiceStack.CacheAccess.Providers;

namespace Velrania.Server.Web.Cache
{
	public class NullCacheClient : ServiceStack.CacheAccess.ICacheClient, IDisposable
	{
		#region Implementation of ICacheClient

		/// <summary>
		/// All Add, Replace and Set overloads report false, because nothing is ever stored.
		/// </summary>
		public bool Add<T>(string key, T value, TimeSpan expiresIn)
		{
			return false;
		}

		public bool Add<T>(string key, T value, DateTime expiresAt)
		{
			return false;
		}

		public bool Add<T>(string key, T value)
		{
			return false;
		}

		/// <summary>
		/// Counters never hold a value, so Increment and Decrement return 0 for any amount.
		/// </summary>
		public long Decrement(string key, uint amount)
		{
			return 0;
		}

		public void FlushAll()
		{
		}

		/// <summary>
		/// Always yields default(T), which is null for reference types and zero or false for value
		/// types, so every lookup reads as a miss.
		/// </summary>
		public T Get<T>(string key)
		{
			return default(T);
		}

		/// <summary>
		/// Returns an empty, non-null dictionary, so callers can enumerate it without a null check.
		/// </summary>
		public IDictionary<string, T> GetAll<T>(IEnumerable<string> keys)
		{
			return new Dictionary<string, T>();
		}

		public long Increment(string key, uint amount)
		{
			return 0;
		}

		public bool Remove(string key)
		{
			return false;
		}

		public void RemoveAll(IEnumerable<string> keys)
		{
			return;
		}

		public bool Replace<T>(string key, T value, TimeSpan expiresIn)
		{
			return false;
		}

		public bool Replace<T>(string key, T value, DateTime expiresAt)
		{
			return false;
		}

		public bool Replace<T>(string key, T value)
		{
			return false;
		}

		public bool Set<T>(string key, T value, TimeSpan expiresIn)
		{
			return false;
		}

		public bool Set<T>(string key, T value, DateTime expiresAt)
		{
			return false;
		}

		public bool Set<T>(string key, T value)
		{
			return false;
		}

		public void SetAll<T>(IDictionary<string, T> values)
		{
			return;
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Holds no resources; the method exists so that subclasses can override disposal.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// stub
		}

		#endregion
	}
} 
