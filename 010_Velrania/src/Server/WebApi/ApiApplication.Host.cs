/*
 * Sets up the ServiceStack host that Start hands the container to: services are resolved through
 * the Autofac adapter, the route table comes from AddRoutes, every request DTO passes
 * ValidateRequest, and RouteHandler answers the site root before ServiceStack looks for a route.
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

			host.Init();
		}
	}
}
