/*
 * Reads server settings from the application's app settings, and reads data-view limits from a
 * settings dictionary the caller supplies, each with a built-in fallback. The four GetDataView
 * methods share one lookup: build an ordered list of keys, take the first key present, parse its
 * value and stop. When no key is present, the matching Const default is returned.
 */
using Velrania.Server.Core.Data;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Velrania.Server.Core.Util
{
    public class SettingsUtil
    {
        /// <summary>
        /// A missing key makes int.Parse receive null and throw, and a non-numeric value throws
        /// too; both are caught and yield 900.
        /// </summary>
        public static int AUTH_TIMEOUT
        {
            get
            {
                try { return int.Parse(ConfigurationManager.AppSettings[Const.AUTHTIMEOUT_ID]); }
                catch { return 900; }
            }
        }

        /// <summary>
        /// Returns null when the instanceid key is absent; RavenDbUtil builds its request user name
        /// from this value.
        /// </summary>
        public static string INSTANCE_ID
        {
            get
            {
                try { return ConfigurationManager.AppSettings[Const.INSTANCE_ID]; }
                catch { }

                return null;
            }
        }

        /// <summary>
        /// Surrounding whitespace is trimmed, and a missing, empty or whitespace-only value all
        /// come back as null, so callers only need to test for null.
        /// </summary>
        public static string DB_ENCRYPTION_KEY
        {
            get
            {
                try { 
                    string encryptionkey = ConfigurationManager.AppSettings[Const.DB_ENCTYPTION_KEY_ID];
                    if (encryptionkey != null)
                    {
                        encryptionkey = encryptionkey.Trim();
                        if (!string.IsNullOrWhiteSpace(encryptionkey))
                        {
                            return encryptionkey;
                        }
                    }

                    return null;
                }
                catch { }

                return null;
            }
        }

        public static int GetDataViewUpdateTimeout(IDictionary<string, string> settings, DataConnection connection = null)
        {
            var legacykey = "dataviewupdatetimeout";
            var key = "dataviews.updatetimeout";
            string checktype = "dataviews.{0}.updatetimeout";

            // Key order sets priority: the connection-specific key first when a connection is
            // given, then the dotted key, then the legacy flat key.
            var keys = new List<string>() { key, legacykey };

            if (connection != null)
            {
                // The data type is lower-cased into the key, so a DataType of Csv checks
                // dataviews.csv.updatetimeout before the general keys.
                keys.Insert(0, String.Format(checktype, connection.DataType.ToLower()));
            }

            int timeout = Const.DEFAULT_DATAVIEW_UPDATE_TIMEOUT;

            if (settings != null)
            {
                foreach (var k in keys)
                {
                    string othertimeout = null;
                    if (settings.TryGetValue(k, out othertimeout))
                    {
                        // Only the first key found is used, even if its value is not a number:
                        // TryParse then leaves timeout at 0 rather than the default, and the loop
                        // still stops. With dataviews.updatetimeout set to 120 and
                        // dataviewupdatetimeout set to 30, the result is 120.
                        int.TryParse(othertimeout, out timeout);
                        break;
                    }
                }
            }

            return timeout;
        }

        public static int GetDataViewRealtimeTimeout(IDictionary<string, string> settings, DataConnection connection = null)
        {
            var legacykey = "dataviewrealtimetimeout";
            var key = "dataviews.realtimetimeout";
            string checktype = "dataviews.{0}.realtimetimeout";

            var keys = new List<string>() { key, legacykey };

            if (connection != null)
            {
                // Same priority as the update timeout: the connection-specific key, then the
                // dotted key, then the legacy key.
                keys.Insert(0, String.Format(checktype, connection.DataType.ToLower()));
            }

            int timeout = Const.DEFAULT_DATAVIEW_REALTIME_TIMEOUT;

            if (settings != null)
            {
                foreach (var k in keys)
                {
                    string othertimeout = null;
                    if (settings.TryGetValue(k, out othertimeout))
                    {
                        int.TryParse(othertimeout, out timeout);
                        break;
                    }
                }
            }

            return timeout;
        }

        /// <summary>
        /// There is no per-connection key here; only the dotted and legacy keys are checked, with
        /// the same first-match rule, but an unparsable value falls back to the default.
        /// </summary>
        public static int GetDataViewMaxRecords(IDictionary<string, string> settings)
        {
            var legacykey = "dataviewmaxrecords";
            var key = "dataviews.maxrecords";

            var keys = new List<string>() { key, legacykey };

            int max = Const.DEFAULT_DATAVIEW_MAX_RECORDS;

            if (settings != null)
            {
                foreach (var k in keys)
                {
                    string othermax = null;
                    if (settings.TryGetValue(k, out othermax))
                    {
                        if (!int.TryParse(othermax, out max))
                            max = Const.DEFAULT_DATAVIEW_MAX_RECORDS;
                        break;
                    }
                }
            }

            return max;
        }

        /// <summary>
        /// Also independent of any connection; an unparsable first match returns 0 rather than
        /// 3600.
        /// </summary>
        public static int GetDataViewLockTimeout(IDictionary<string, string> settings)
        {
            var legacykey = "dataviewlocktimeout";
            var key = "dataviews.locktimeout";

            var keys = new List<string>() { key, legacykey };

            int seconds = Const.DEFAULT_DATAVIEW_LOCK_TIMEOUT;

            if (settings != null)
            {
                foreach (var k in keys)
                {
                    string otherseconds = null;
                    if (settings.TryGetValue(k, out otherseconds))
                    {
                        int.TryParse(otherseconds, out seconds);
                        break;
                    }
                }
            }

            return seconds;
        }
    }
}
