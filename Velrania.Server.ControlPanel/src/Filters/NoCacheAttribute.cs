/*
 * Tells browsers and proxies not to keep the action's response.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace Velrania.Server.ControlPanel.Filters
{
    /// <summary>
    /// Sets three headers, each of which tells caches not to reuse the response, and does this just
    /// before the result runs.
    /// </summary>
    public class NoCacheAttribute : ActionFilterAttribute
    {
        public override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            var cache = filterContext.HttpContext.Response.Cache;
            // An expiry one day in the past marks any kept copy as already stale.
            cache.SetExpires(DateTime.UtcNow.AddDays(-1));
            cache.SetNoStore();
            cache.SetCacheability(HttpCacheability.NoCache);
            base.OnResultExecuting(filterContext);
        }
    }
}
