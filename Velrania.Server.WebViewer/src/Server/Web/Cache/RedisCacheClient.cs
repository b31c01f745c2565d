/*
 * Backs ServiceStack's ICacheClient with Redis through StackExchange.Redis, storing each value as
 * UTF-8 JSON text from Newtonsoft.Json. The caller hands in a connected multiplexer, and the
 * database handle is taken from it once, on first use. Writes pass through Serialize and
 * StringSet, where the When flag picks add, replace or set behaviour. Reads pass through StringGet
 * and Deserialize, so a value comes back in the shape of the T requested, not the type stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ServiceStack.CacheAccess;
using StackExchange.Redis;

namespace Velrania.Server.Web.Cache
{
	/// <summary>
	/// An ICacheClient implementation that interacts with a Redis server.
	/// </summary>
	/// <remarks>See: https://code.google.com/p/servicestack/source/browse/trunk/Common/ServiceStack.CacheAccess.Providers/RedisClient.cs?r=713#110 </remarks>
	public class RedisCacheClient : ICacheClient
	{
		/// <summary>
		/// Owned by this client once passed in: Dispose closes it, ending the connection for
		/// anything else sharing the same multiplexer.
		/// </summary>
		private readonly ConnectionMultiplexer _redis;
		private IDatabase _db;
		private object _dbmutex = new object();

		/// <summary>
		/// Initializes a new instance of the <see cref="RedisCacheClient"/> class.
		/// </summary>
		/// <param name="redis">A connected instance of a ConnectionMultiplexer object</param>
		public RedisCacheClient(ConnectionMultiplexer redis)
		{
			_redis = redis;
		}

		private IDatabase DB
		{
			get
			{
				// Double-checked locking: GetDatabase runs once even if the first calls race, and
				// later calls skip the lock.
				if (this._db == null)
				{
					lock (this._dbmutex)
					{
						if (this._db == null)
						{
							this._db = _redis.GetDatabase();
						}
					}
				}
				return this._db;
			}
		}

		/// <summary>
		/// Get all items for the list of keys specified.
		/// </summary>
		public IDictionary<string, T> GetAll<T>(IEnumerable<string> keys)
		{
			RedisKey[] keysArray = keys.Select(k => (RedisKey)k)
				.ToArray();

			// A multi-key StringGet returns values in key order, which lets Zip pair them. A
			// missing key yields a null value and so an entry holding default(T). A key listed
			// twice makes ToDictionary throw.
			return DB.StringGet(keysArray)
			                   .Zip(keys, (v, k) => new KeyValuePair<string, T>(k, Deserialize<T>(v)))
			                   .ToDictionary(x => x.Key, x => x.Value);
		}

		/// <summary>
		/// Removes all.
		/// </summary>
		public void RemoveAll(IEnumerable<string> keys)
		{
			RedisKey[] keysArray = keys.Select(k => (RedisKey)k)
				.ToArray();

			DB.KeyDelete(keysArray);
		}

		/// <summary>
		/// Sets all.
		/// </summary>
		public void SetAll<T>(IDictionary<string, T> values)
		{
			var valuesMap = values.Select(x => new KeyValuePair<RedisKey, RedisValue>(
			                                                  (RedisKey)x.Key,
			                                                  (RedisValue)Serialize(x.Value)));

			DB.StringSet(valuesMap.ToArray(), When.Always, CommandFlags.None);
		}

		/// <summary>
		/// Removes the specified key.
		/// </summary>
		public bool Remove(string key)
		{
			return DB.KeyDelete(key, CommandFlags.None);
		}

		/// <summary>
		/// Increments the specified key amount.
		/// </summary>
		public long Increment(string key, uint amount)
		{
			// INCRBY acts on the stored text, and the JSON for 5 is the text 5. So Set("n", 5)
			// then Increment("n", 3) returns 8, and Get<int>("n") reads 8. A missing key starts
			// from 0.
			return DB.StringIncrement(key, amount, CommandFlags.None);
		}

		/// <summary>
		/// Decrements the specified key amount.
		/// </summary>
		public long Decrement(string key, uint amount)
		{
			return DB.StringDecrement(key, amount, CommandFlags.None);
		}

		/// <summary>
		/// Flushes all.
		/// </summary>
		public void FlushAll()
		{
			// Always throws, so code that may run against this client must not call FlushAll.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets this instance.
		/// </summary>
		public T Get<T>(string key)
		{
			return Deserialize<T>(DB.StringGet(key));
		}

		/// <summary>
		/// Replaces the specified value.
		/// </summary>
		public bool Replace<T>(string key, T value, TimeSpan expiresIn)
		{
			// When.Exists writes only if the key is present and returns false otherwise; Add uses
			// When.NotExists for the reverse and Set uses When.Always.
			return DB.StringSet(key, Serialize(value), expiresIn, When.Exists, CommandFlags.None);
		}

		/// <summary>
		/// Replaces the specified value.
		/// </summary>
		public bool Replace<T>(string key, T value, DateTime expiresAt)
		{
			// The target time becomes a span against DateTime.Now, the local clock: an expiresAt
			// 10 minutes ahead gives a 10-minute expiry.
			return Replace<T>(key, value, expiresAt - DateTime.Now);
		}

		/// <summary>
		/// Replaces the specified value.
		/// </summary>
		public bool Replace<T>(string key, T value)
		{
			return DB.StringSet(key, Serialize(value), null, When.Exists, CommandFlags.None);
		}

		/// <summary>
		/// Sets the specified value.
		/// </summary>
		public bool Set<T>(string key, T value, TimeSpan expiresIn)
		{
			return DB.StringSet(key, Serialize(value), expiresIn, When.Always, CommandFlags.None);
		}

		/// <summary>
		/// Sets the specified value.
		/// </summary>
		public bool Set<T>(string key, T value, DateTime expiresAt)
		{
			return Set<T>(key, value, expiresAt - DateTime.Now);
		}

		/// <summary>
		/// Sets the specified value.
		/// </summary>
		public bool Set<T>(string key, T value)
		{
			return DB.StringSet(key, Serialize(value), null, When.Always, CommandFlags.None);
		}

		/// <summary>
		/// Adds the specified value.
		/// </summary>
		public bool Add<T>(string key, T value)
		{
			return DB.StringSet(key, Serialize(value), null, When.NotExists, CommandFlags.None);
		}

		/// <summary>
		/// Releases all resources used by this <see cref="RedisCacheClient"/>.
		/// <para>This implementation closes the connection to the redis database.</para>
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose is here so some of this class' dependees are not impacted by making the ServiceStack.CacheAccess.ICacheClient IDisposable.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				_redis.Dispose();
			}
		}

		/// <summary>
		/// Adds the specified value.
		/// </summary>
		public bool Add<T>(string key, T value, TimeSpan expiresIn)
		{
			return DB.StringSet(key, Serialize(value), expiresIn, When.NotExists, CommandFlags.None);
		}

		/// <summary>
		/// Adds the specified value.
		/// </summary>
		public bool Add<T>(string key, T value, DateTime expiresAt)
		{
			return Add<T>(key, value, expiresAt - DateTime.Now);
		}

		private static byte[] Serialize(object o)
		{
			if (o == null)
				return null;

			// The JSON holds no type name, so reading with a different T than was written parses
			// the same text into that T.
			var json = JsonConvert.SerializeObject(o);
			return Encoding.UTF8.GetBytes(json);
		}

		private static T Deserialize<T>(byte[] bytes)
		{
			// A missing key reaches here as a null array and gives default(T) without parsing.
			if (bytes == null)
				return default(T);

			return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
		}
	}
}
