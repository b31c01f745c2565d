/*
 * Stands in for a cache server by meeting ServiceStack's ICacheClient while storing nothing. Every
 * write and delete reports false, every read reports a miss, and counters stay at 0. No state is
 * kept, so calls can come in any order and from any thread. Swapping this class for
 * RedisCacheClient changes only whether values survive between calls, so callers must already
 * treat a miss as normal, since here every lookup is one.
 */
using System;
using System.Collections.Generic;
using ServiceStack.CacheAccess;

namespace Velrania.Server.Web.Cache
{
	/// <summary>
	/// An ICacheClient implementation that doesn't do any caching.
	/// <remarks>The need for this node can arise when development environments don't have proper caching servers currently.</remarks>
	/// </summary>
	public class NullCacheClient : ICacheClient
	{
		/// <summary>
		/// Adds the specified value.
		/// <para>-Will not actually cache any value.</para>
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <param name="expiresIn">The expires in.</param>
		/// <returns>False</returns>
		public bool Add<T>(string key, T value, TimeSpan expiresIn)
		{
			// Returning false tells the caller nothing was stored, the same answer
			// RedisCacheClient's Add gives when the key already exists, so callers fall back to
			// their uncached path.
			return false;
		}

		/// <summary>
		/// Adds the specified value.
		/// <para>-Will not actually cache any value.</para>
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <param name="expiresAt">The expires at.</param>
		/// <returns>False</returns>
		public bool Add<T>(string key, T value, DateTime expiresAt)
		{
			return false;
		}

		/// <summary>
		/// Adds the specified value.
		/// <para>-Will not actually cache any value.</para>
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <returns>False</returns>
		public bool Add<T>(string key, T value)
		{
			return false;
		}

		/// <summary>
		/// Decrements the specified key amount.
		/// <para>-Will not actually do any caching operation.</para>
		/// </summary>
		public long Decrement(string key, uint amount)
		{
			// Counter calls return 0 whatever the amount, so a running total read from here resets
			// on every call; e.g. Increment("hits", 5) twice yields 0 both times.
			return 0;
		}

		/// <summary>
		/// Flushes all.
		/// <para>-Nothing to flush because nothing is cached.</para>
		/// </summary>
		public void FlushAll()
		{
		}

		/// <summary>
		/// Gets this instance.
		/// <para>-Couldn't find anything because nothing is cached.</para>
		/// </summary>
		public T Get<T>(string key)
		{
			// default(T) is null for reference types but 0 or false for value types, so Get<int>
			// cannot tell a miss from a stored zero.
			return default(T);
		}

		/// <summary>
		/// Get all items for the list of keys specified.
		/// <para>-Will not return anything.</para>
		/// </summary>
		public IDictionary<string, T> GetAll<T>(IEnumerable<string> keys)
		{
			// A fresh empty dictionary rather than one entry per key, so callers must use
			// TryGetValue or ContainsKey instead of indexing by the keys they passed.
			return new Dictionary<string, T>();
		}

		/// <summary>
		/// Increments the specified key amount.
		/// <para>-Will not increment.</para>
		/// </summary>
		public long Increment(string key, uint amount)
		{
			return 0;
		}

		/// <summary>
		/// Removes the specified key.
		/// <para>-Didn't remove because there is nothing to remove.</para>
		/// </summary>
		public bool Remove(string key)
		{
			// False because no key can exist here, matching what RedisCacheClient returns for an
			// absent key.
			return false;
		}

		/// <summary>
		/// Removes all.
		/// <para>-Didn't remove all because there is nothing to remove.</para>
		/// </summary>
		public void RemoveAll(IEnumerable<string> keys)
		{
		}

		/// <summary>
		/// Replaces the specified value.
		/// <para>-Will not actually cache any value.</para>
		/// </summary>
		public bool Replace<T>(string key, T value, TimeSpan expiresIn)
		{
			return false;
		}

		/// <summary>
		/// Replaces the specified value.
		/// <para>-Will not actually cache any value.</para>
		/// </summary>
		public bool Replace<T>(string key, T value, DateTime expiresAt)
		{
			return false;
		}

		/// <summary>
		/// Replaces the specified value.
		/// <para>-Will not actually cache any value.</para>
		/// </summary>
		public bool Replace<T>(string key, T value)
		{
			return false;
		}

		/// <summary>
		/// Sets the specified value.
		/// <para>-Will not actually cache any value.</para>
		/// </summary>
		public bool Set<T>(string key, T value, TimeSpan expiresIn)
		{
			return false;
		}

		/// <summary>
		/// Sets the specified value.
		/// <para>-Will not actually cache any value.</para>
		/// </summary>
		public bool Set<T>(string key, T value, DateTime expiresAt)
		{
			return false;
		}

		/// <summary>
		/// Sets the specified value.
		/// <para>-Will not actually cache any value.</para>
		/// </summary>
		public bool Set<T>(string key, T value)
		{
			return false;
		}

		/// <summary>
		/// Sets all.
		/// <para>-Will not actually cache any values.</para>
		/// </summary>
		public void SetAll<T>(IDictionary<string, T> values)
		{
		}

		/// <summary>
		/// Dispose is here so some of this class' dependees are not impacted by making the ServiceStack.CacheAccess.ICacheClient IDisposable.
		/// <para>-Does nothing because nothing is cached.</para>
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Follows the standard dispose pattern so a subclass can override Dispose(bool);
			// SuppressFinalize keeps the runtime from queuing a finalizer pass for this object.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose is here so some of this class' dependees are not impacted by making the ServiceStack.CacheAccess.ICacheClient IDisposable.
		/// <para>-Does nothing because nothing is cached.</para>
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
