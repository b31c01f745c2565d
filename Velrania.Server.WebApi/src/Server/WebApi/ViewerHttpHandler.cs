/*
 * Redirects every request to /viewer/; the handler keeps no state, so IsReusable lets ASP.NET
 * reuse one instance for many requests.
 */
using System.Web;

using Velrania.Server.Core;
using ServiceStack.Logging;

namespace Velrania.Server.WebApi
{
    public class ViewerHttpHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string redirectUri;

            redirectUri = "/viewer/";

            // "ends execution immediately"
            context.Response.Redirect(redirectUri, true);
        }
    }
}
