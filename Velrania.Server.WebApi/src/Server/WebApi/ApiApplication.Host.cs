/*
 * Sets up the ServiceStack host that Start hands the container to: services are resolved through
 * the Autofac adapter, the route table comes from AddRoutes, every request DTO passes
 * ValidateRequest, RouteHandler answers the site root before ServiceStack looks for a route, and
 * the v2 routes get their requests as v2.RestServiceRequest.
 */
using ServiceStack.CacheAccess;
using ServiceStack.Configuration;

namespace Velrania.Server.WebApi
{
	public partial class ApiApplication
	{
		private void ConfigureHost(IContainerAdapter adapter)
		{
			var host = new WebApiAppHost();

			this.AddRoutes(host.Routes);
			host.RequestFilters.Add(ValidateRequest);
			host.Config.RawHttpHandlers.Add(RouteHandler);
			host.Config.RawHttpHandlers.Add(v2.RestServiceHandler.ForRequest);

			// The container joins after Init: Init looks up a cache client and disposes what it
			// finds, which would close the app's one shared client.
			host.Init();
			host.Container.Adapter = adapter;
			host.Container.Register(c => adapter.Resolve<ICacheClient>());
		}
	}
}
