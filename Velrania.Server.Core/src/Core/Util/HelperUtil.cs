/*
 * Provides a single lookup helper that never throws for a null dictionary, an empty key or a
 * missing key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Velrania.Server.Core.Util
{
    public static class HelperUtil
    {
        /// <summary>
        /// Gets a value from a possibly null dictionary with possibly nonexistent key
        /// </summary>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dictionary"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static TValue GetPossiblyNullDictionaryValue<TValue>(this IDictionary<string, TValue> dictionary, string key)
        {
            // Each of those cases yields default(TValue), which is null for reference types and 0
            // for ints, so callers cannot tell it apart from a stored default.
            if (!string.IsNullOrEmpty(key) && dictionary != null && dictionary.ContainsKey(key))
            {
                return dictionary[key];
            }
            return default(TValue);
        }
    }
}
