/*
 * Small extension helpers that convert between strings, GUIDs, dates, integers and SecureString.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using Raven.Imports.Newtonsoft.Json;


namespace Velrania.Server.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Safely gets the left-most characters of a string.
        /// new string("0123456789").Left(5) == "01234"
        /// </summary>
        public static string Left(this String str, int length)
        {
            // Math.Min keeps length within the string, so "abc".Left(5) returns "abc". A negative
            // length or a null string still throws.
            return str.Substring(0, Math.Min(length, str.Length));
        }

        public static string ToHexatridecimalString(this Guid guid)
        {
            // Removes any braces and lowercases the dashed GUID text.
            return guid.ToString().Replace("{", "").Replace("}", "").ToLower();
        }

        public static string ToJavascriptString(this DateTime date)
        {
            string jsonstring = null;
            var pattern = @"\d{13}";
            // If the serialized date contains 13 digits in a row, such as a millisecond count,
            // those digits are returned. Otherwise the serialized string is returned with its
            // quotes removed.
            jsonstring = Regex.Match(JsonConvert.SerializeObject(date), pattern).Value;

            if (jsonstring == string.Empty)
                jsonstring = JsonConvert.SerializeObject(date).Replace("\"", "");

            return jsonstring;
        }

        public static string[] SplitOnColon(this string input)
        {
            return input.Split(':');
        }

        public static Int32? SafeConvertToNullableInt(this string value)
        {
            try
            {
                // Parsing as Double first accepts input such as "3.7", which Convert.ToInt32
                // rounds to 4. Any parse or overflow failure, including null input, returns null.
                return Convert.ToInt32(Double.Parse(value));
            }
            catch
            {
                return null;
            }
        }

        public static string EnsureStartsWith(this string input, string prefix)
        {
            if (input == null) return null;
            if (!input.StartsWith(prefix)) return prefix + input;
            return input;
        }

        public static string ToUnsecureString(this SecureString secure)
        {
            var unsecure = IntPtr.Zero;

            try
            {
                // The unmanaged copy is zeroed and freed in finally, whether or not building the
                // managed string succeeds.
                unsecure = Marshal.SecureStringToGlobalAllocUnicode(secure);
                return Marshal.PtrToStringUni(unsecure);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unsecure);
            }
        }

        public static unsafe SecureString ToSecureString(this string unsecure)
        {
            // Pins the string so its characters can be copied into the SecureString, which is then
            // made read-only.
            fixed (char* chars = unsecure)
            {
                var b = new SecureString(chars, unsecure.Length);
                b.MakeReadOnly();
                return b;
            }
        }
    }
}
