/*
 * Small string helpers: a short random identifier built from a new Guid, and masking of password
 * values in connection strings.
 */
using Velrania.Server.Core.Extensions;
using System;
using System.Text.RegularExpressions;
namespace Velrania.Server.Core.Util
{
    public class StringUtil
    {
        public static string GetGuidlikeString()
        {
            string[] parts = Guid.NewGuid().ToHexatridecimalString().Split('-');
            // Keeps the first and fifth dash-separated segments of the extension's output; this
            // needs at least five segments, or the indexing throws.
            return parts[0] + parts[4];
        }

        public static string MaskConnectionString(string connectionString, string mask = "********")
        {
            string[] mask_passwords = new string[] { "Proxy Password", "Proxy Pwd", "Password", "Pwd" };
            // Matches an optional semicolon, one of the four key names in any case, and an equals
            // sign, then replaces the value up to the next semicolon or whitespace;
            // Server=a;Pwd=xyz becomes Server=a;Pwd=********.
            return Regex.Replace(connectionString, String.Format(@"(;?\s*({0})\s*=\s*)([^;\s]*)", String.Join("|", mask_passwords)), String.Format("$1{0}", mask), RegexOptions.IgnoreCase);
        }
    }
}
