/*
 * Sets up the ServiceStack host that Start hands the container to: services are resolved through
 * the Autofac adapter, the route table comes from AddRoutes, every request DTO passes
 * ValidateRequest, RouteHandler answers the site root before ServiceStack looks for a route, and
 * the v2 routes get their requests as v2.RestServiceRequest.
 */
using ServiceStack.Configuration;

namespace Velrania.Server.WebApi
{
	public partial class ApiApplication
	{
		private void ConfigureHost(IContainerAdapter adapter)
		{
			var host = new WebApiAppHost();

			host.Container.Adapter = adapter;
			this.AddRoutes(host.Routes);
			host.RequestFilters.Add(ValidateRequest);
			host.Config.RawHttpHandlers.Add(RouteHandler);
			host.Config.RawHttpHandlers.Add(v2.RestServiceHandler.ForRequest);

			host.Init();
		}
	}
}
