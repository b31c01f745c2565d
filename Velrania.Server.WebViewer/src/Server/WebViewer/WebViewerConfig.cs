/*
 * Sets up routing: requests under about/ and v/ bypass routing, and every other path goes to the
 * Viewer controller.
 */
using System.Web.Http;
using System.Web.Routing;

namespace Velrania.Server.WebViewer
{
    public static class WebViewerConfig
    {
        public static void Register(HttpConfiguration config)
        {
            RouteTable.Routes.Ignore("about/{*pathInfo}");
			RouteTable.Routes.Ignore("v/{*pathInfo}");

            // For example, /login maps to action login, and an empty path maps to Index.
            config.Routes.MapHttpRoute(
                name: "Viewer",
                routeTemplate: "{action}/{subaction}",
                defaults: new { controller = "Viewer", action = "Index", subaction = "" }
            );
        }
    }
}
