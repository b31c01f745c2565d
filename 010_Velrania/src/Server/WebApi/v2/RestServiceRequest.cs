/*
 * The ASP.NET request as the v2 services see it: ServiceStack's request wrapper, which also tells
 * the KPI format a v2 KPI or manifest request asks for.
 */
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
}
