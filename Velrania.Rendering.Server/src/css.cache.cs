/*
 * Registers the style bundles that serve combined CSS at main.css, mobile.css and ie.css. As an
 * async HTTP handler it does nothing beyond setting buffering and disabling caching, because the
 * bundles themselves are served by System.Web.Optimization.
 */
using System;
using System.Web;
using System.Web.Optimization;

namespace Velrania.Rendering.Server
{
    public class CssCache : IHttpAsyncHandler
    {
        public const string Url = "~/main.css";
		public const string MobileUrl = "~/mobile.css";
		public const string IeUrl = "~/ie.css";
        /// <summary>
        /// Marked obsolete like the handler members below it.
        /// </summary>
        [Obsolete]
        public bool IsReusable
        {
            get { return true; }
        }

        #region IHttpHandler Members

        [Obsolete]
        public void ProcessRequest(HttpContext context)
        {
        }

        [Obsolete]
        public void ProcessRequest(object state)
        {
        }

        /// <summary>
        /// Only turns on buffering, sets no-cache and returns the state. No work is queued and
        /// nothing is written here.
        /// </summary>
        [Obsolete]
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            context.Response.BufferOutput = true;
            AsyncRequestState state = new AsyncRequestState(cb, context);
            state.Context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            return state;
        }

        [Obsolete]
        public void EndProcessRequest(IAsyncResult result)
        {
        }
        #endregion

        /// <summary>
        /// Must run at application start, before the bundle URLs are requested. The main bundle
        /// concatenates its files in the listed order.
        /// </summary>
        public static void RegisterBundles(BundleCollection bundles)
        {
            bundles.Add(new StyleBundle(Url)
                .Include("~/assets/style.css", 
                         "~/assets/spinner.css",
                         "~/assets/timenavigator.css",
                         "~/assets/popup.css",
                         "~/assets/scrollbars.css",
                         "~/assets/controls.css"));

			bundles.Add(new StyleBundle(MobileUrl)
				.Include("~/assets/mobile.css"));

			bundles.Add(new StyleBundle(IeUrl)
				.Include("~/assets/ie.css"));
        }

    }
}
