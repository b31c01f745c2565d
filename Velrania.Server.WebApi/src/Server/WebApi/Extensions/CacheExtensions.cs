/*
 * Answers from the cache when it holds the key, else builds the value, stores it for the
 * application's cache timeout and returns it.
 */
using System;
using ServiceStack.CacheAccess;

namespace Velrania.Server.WebApi.Extensions
{
	public static class CacheExtensions
	{
		public static T Cached<T>(this Func<T> build, string key, ICacheClient cache) where T : class
		{
			var cached = cache.Get<T>(key);
			if (cached != null)
			{
				return cached;
			}

			var value = build();
			cache.Set(key, value, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));

			return value;
		}
	}
}
