/*
 * Classifies a request as mobile or desktop from its user-agent header, using one case-insensitive
 * regex built once in the static constructor.
 */
using Velrania.Rendering.Common;
using System.Text.RegularExpressions;
using System.Web;

namespace Velrania.Rendering.Server
{
    public static class ClientTemplate
    {
        private static Regex mobile;
        static ClientTemplate()
        {
            mobile = new Regex(@"(iPad|iPhone|iPod|Android|PlayBook|BB10|Windows Phone 8\.0)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public static LevelOneClientDefinition GetLevelOneClientDefinition(HttpContext context)
        {
            // A missing user agent falls back to Desktop, while a match anywhere in the string,
            // such as an iPad agent, gives Mobile.
            if (context.Request.UserAgent != null)
            {
                string userAgent = context.Request.UserAgent;
                if (mobile.IsMatch(userAgent))
                {
                    return LevelOneClientDefinition.Mobile;
                }
                return LevelOneClientDefinition.Desktop;
            }
            return LevelOneClientDefinition.Desktop;
        }
    }
}
