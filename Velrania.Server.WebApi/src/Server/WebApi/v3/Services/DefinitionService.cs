/*
 * Returns a dashboard definition as XML text. It uses the base-class cache helpers with a
 * definition key shared by all users and error and access keys scoped to the user. The three keys
 * are set before the checks and cache calls that follow.
 */
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v3;
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.ServiceHost;
using System.Linq.Expressions;
using System.Xml.Linq;

namespace Velrania.Server.WebApi.v3.Services
{
	[TokenRequestFilter]
	public class DefinitionService : CacheAwareService
	{
		private IDashboardService _dashboards;

		public DefinitionService(IDashboardService dashboards, ICacheClient cache) 
			: base(cache)
		{
			_dashboards = dashboards;
		}

		public object Get(DefinitionRequest request)
		{
			Response.AddHeader("Cache-Control", "no-store,must-revalidate,no-cache,max-age=0");

			CacheKey = UrnId.CreateWithParts("definition", request.Guid, "v3");
			CacheErrorKey = UrnId.CreateWithParts("definition-error", UserId, request.Guid, "v3");
			CacheAccessKey = UrnId.CreateWithParts("definition-access", UserId, request.Guid, "v3");

			// The checks stop at the first failure, in this order: missing guid, a cached error
			// for this user and dashboard, then the access check.
			if (RequiredArgsMissing(() => request.Guid, () => request.Guid)
				|| HasCachedError()
				|| CannotAccess(() => _dashboards.CheckAccess(UserId, request.Guid)))
				return Error;

			if (CacheHit<DefinitionResponse>())
				return RequestContext.ToOptimizedResult(Cached);

			var resultagg = _dashboards.GetDashboardDefinition(UserId, request.Guid);
			// An XElement result is serialised, cached under the shared key and tied to the
			// dashboard.
			if (resultagg is XElement)
			{
				var response = new DefinitionResponse { Definition = (resultagg as XElement).ToString() };
				CacheSet(response);
				CacheRelateToDashboard(request.Guid);
				return RequestContext.ToOptimizedResult(response);
			}

			// A null result is cached as error 3000. Any other value is cached as an error
			// carrying its text.
			if (resultagg == null)
				return CreateCachedError(new Error { Code = ErrorCodes.DashboardDefinitionNotFound, Message = "Dashboard definition not found" });

			return CreateCachedError(new Error { Message = (resultagg ?? "").ToString() });
		}
	}
}
