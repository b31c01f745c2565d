/*
 * Runs the ASP.NET application start-up. It registers the style bundles; the handlers, Thumbnail
 * among them, are mapped in Web.config. The other lifecycle events are left empty.
 */
using System;
using System.Web;
using System.Web.Optimization;
using System.Web.Routing;

namespace Velrania.Rendering.Server
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            CssCache.RegisterBundles(System.Web.Optimization.BundleTable.Bundles);
            RegisterRoutes();
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }

        private void RegisterRoutes() 
        {
            // Thumbnail is an IHttpHandler with no WCF service contract, so no WCF host can serve it:
            // Web.config maps the "thumbnail" path to it.
        }
    }
}
