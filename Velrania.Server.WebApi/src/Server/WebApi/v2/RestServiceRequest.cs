/*
 * The ASP.NET request as the v2 services see it: ServiceStack's request wrapper, which also tells
 * the KPI format a v2 KPI or manifest request asks for. RestServiceHandler serves the /api2 routes
 * with the request wrapped so.
 */
using HttpContext = System.Web.HttpContext;
using IHttpHandler = System.Web.IHttpHandler;
using ServiceStack.ServiceHost;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.WebHost.Endpoints.Extensions;
using Velrania.Shared.Models.Dto.v2;

namespace Velrania.Server.WebApi.v2
{
	public class RestServiceRequest : HttpRequestWrapper
	{
		public RestServiceRequest(string operationName, System.Web.HttpRequest request)
			: base(operationName, request)
		{
		}

		public string GetRequestFormat(KpiRequest request)
		{
			return request.KpiFormat;
		}

		public string GetRequestFormat(ManifestRequest request)
		{
			return request.KpiFormat;
		}
	}

	public class RestServiceHandler : RestHandler
	{
		public static IHttpHandler ForRequest(IHttpRequest req)
		{
			var path = req.PathInfo.StartsWith("/api2/") ? FindMatchingRestPath(req.HttpMethod, req.PathInfo) : null;

			return path == null ? null : new RestServiceHandler { RestPath = path, RequestName = path.RequestType.Name };
		}

		public override void ProcessRequest(HttpContext context)
		{
			ProcessRequest(new RestServiceRequest(RequestName, context.Request), new HttpResponseWrapper(context.Response), RequestName);
		}
	}
}
