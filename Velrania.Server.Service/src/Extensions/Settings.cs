/*
 * Adds an extension method on a string dictionary that sets a key to a given value, or adds it
 * with a fallback value when no value is given and the key is missing.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Server.Service.Extensions
{
    /// <summary>
    /// Collection of extended Settings methods.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// If setting is not defined, adds it with default value; otherwise, overrides it.
        /// </summary>
        /// <param name="settings">Settings collection.</param>
        /// <param name="key">ItemName of setting.</param>
        /// <param name="value">Value to set.</param>
        /// <param name="initial">If setting is not found, it is added with this value as default.</param>
        public static void AddOrOverride(
            this IDictionary<string, string> settings,
            string key,
            string value,
            string initial = null)
        {
            // A non-null value always wins: an existing entry is removed and re-added, so the
            // result is the same whether or not the key existed.
            if (value != null)
            {
                // override
                if (settings.Keys.Contains(key))
                {
                    settings.Remove(key);
                }
                settings.Add(key, value);
            }
            else
            {
                // With a null value, an existing entry is left untouched; only a missing key is
                // added, with initial, which may itself be null.
                if (!settings.Keys.Contains(key))
                {
                    settings.Add(key, initial);
                }
            }
        }
    }
}
