/*
 * Runs the ASP.NET application start-up. It registers the style bundles, then maps the "thumbnail"
 * route to a WCF Web HTTP service host for the Thumbnail type. The other lifecycle events are left
 * empty.
 */
using System;
using System.Web;
using System.Web.Optimization;
using System.Web.Routing;

using System.ServiceModel.Activation;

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
            // WebServiceHostFactory hosts Thumbnail as a REST-style WCF service under the
            // "thumbnail" path.
            RouteTable.Routes.Add(new ServiceRoute("thumbnail", new WebServiceHostFactory(), typeof(Thumbnail)));    
        }
    }
}
