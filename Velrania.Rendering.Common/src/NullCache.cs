/*
 * Cache that stores nothing: writes and removals are ignored and every lookup reports a miss.
 * CacheFactory.GetCache returns it when creating the configured cache throws or yields null.
 */
using System;
using System.Web;
using System.Security.Cryptography;

namespace Velrania.Rendering.Common
{
    /// <summary>
    /// No-Operation Cache.
    /// </summary>
    public class NullCache : Cache
    {
        public override void Add(string key, byte[] data, DateTime expiration)
        {
        }

        public override bool ContainsKey(string key)
        {
            return false;
        }

        /// <summary>
        /// Returning null makes Get&lt;T&gt; yield default(T).
        /// </summary>
        public override byte[] Get(string key, bool allowStale)
        {
            return null;
        }

        public override DateTime GetDate(string key)
        {
            return DateTime.MinValue;
        }

        public override long GetSize()
        {
            return 0;
        }

        public override void Purge()
        {
        }

        public override void PurgeAll()
        {
        }

        public override void Remove(string key)
        {
        }
    }
}
