/*
 * Builds the application's base address from the current HTTP request, always ending in a slash.
 */
using System;
using System.Web;
namespace Velrania.Server.Core.Util
{
    public class UriUtil
    {
        public static string BASE_URI
        {
            get
            {
                try
                {
                    // Outside a request HttpContext.Current is null, so the NullReferenceException
                    // is caught and an empty string is returned. An ApplicationPath of /app gets a
                    // slash appended; a path of / already ends in one, so no double slash appears.
                    string baseuri = HttpContext.Current.Request.Url.Scheme + "://" + HttpContext.Current.Request.Url.Authority + HttpContext.Current.Request.ApplicationPath;
                    if (!baseuri.EndsWith("/"))
                    {
                        baseuri += "/";
                    }
                    return baseuri;
                }
                catch { }

                return string.Empty;
            }
        }
    }
}
