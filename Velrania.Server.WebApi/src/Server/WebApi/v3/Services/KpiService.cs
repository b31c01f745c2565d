/*
 * Builds a KPI response with the requested KPI, the KPIs related to it in the hub and the
 * dashboards related to it in the group. The "kpiformat" query value picks the shape. "dictionary"
 * copies items and properties, and any other value copies goal, status, trend and value fields.
 * Every KPI gets a link back to this route with the same hub, group and format, plus a link to its
 * activity feed capped at 20 entries. Nothing here is cached.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.WebApi.Extensions;
using Velrania.Shared.Models.Dto.v3;
using ServiceStack.CacheAccess;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace Velrania.Server.WebApi.v3.Services
{
	[TokenRequestFilter]
	public class KpiService : CacheAwareService
	{
		#region Service initialization

		private readonly IKpiService _kpis;
		private readonly IMappingEngine _mapper;

		public KpiService(IKpiService kpis, IMappingEngine mapper, ICacheClient cache) 
			: base(cache)
		{
			_kpis = kpis;
			_mapper = mapper;
		}

		#endregion

		public object Get(KpiRequest request)
		{
			// When the query value is absent it is null, which selects the non-dictionary shape
			// and leaves an empty kpiformat= in the links.
			string kpiformat = Request.QueryString["kpiformat"];

			var response = new KpiResponse();

			var apiroot = Request.GetRouteRoot();

			var kpiagg = _kpis.GetKpis(UserId, new[] { request.Id }, toplevelonly: false);
			// The KPI is set only when exactly one result comes back. Otherwise Kpi stays unset
			// and the related lists are still built.
			if (kpiagg is KpiDto[] && (kpiagg as KpiDto[]).Length == 1)
			{
				var kpi = _mapper.Map<KpiDto, Kpi>((kpiagg as KpiDto[]).Single());
				if (kpiformat == "dictionary")
				{
					response.Kpi = new Kpi 
					{ 
						Id = kpi.Id, 
						Items = kpi.Items, 
						Name = kpi.Name, 
						Properties = kpi.Properties, 
						RelatedLocation = string.Format("{0}/kpi?id={1}&hubid={2}&groupid={3}&kpiformat={4}", 
							apiroot, 
							HttpUtility.UrlEncode(kpi.Id), 
							HttpUtility.UrlEncode(request.HubId), 
							HttpUtility.UrlEncode(request.GroupId),
							HttpUtility.UrlEncode(kpiformat)),
						ActivityLocation = string.Format("{0}/activity?entity={1}&before=&after=&max=20", apiroot, HttpUtility.UrlEncode(kpi.Id)),
						Index = kpi.Index
					};
				}
				else
				{
					response.Kpi = new Kpi 
					{ 
						Id = kpi.Id, 
						Name = kpi.Name,  
						Goal = kpi.Goal, 
						Status = kpi.Status, 
						Trend = kpi.Trend, 
						TrendSet = kpi.TrendSet, 
						Value = kpi.Value, 
						ValueFormat = kpi.ValueFormat, 
						Visualization = kpi.Visualization,
						RelatedLocation = string.Format("{0}/kpi?id={1}&hubid={2}&groupid={3}&kpiformat={4}",
							apiroot, 
							HttpUtility.UrlEncode(kpi.Id), 
							HttpUtility.UrlEncode(request.HubId), 
							HttpUtility.UrlEncode(request.GroupId),
							HttpUtility.UrlEncode(kpiformat)),
						ActivityLocation = string.Format("{0}/activity?entity={1}&before=&after=&max=20", apiroot, HttpUtility.UrlEncode(kpi.Id)),
						Index = kpi.Index
					};
				}
			}

			// Both results are cast with as, so a result of another type becomes null.
			var relatedkpiids = _kpis.Browse(UserId, request.HubId, request.Id, wait: false) as string[];
			var relateddashboardresults = _kpis.GetRelatedDashboards(UserId, request.GroupId, request.Id, wait: false) as Velrania.Server.Indexes.OrderedRelatedDashboardsByKpi.Result[];

			// Related KPIs are loaded only when Browse returned ids.
			if (relatedkpiids != null && relatedkpiids.Length > 0)
			{
				// Only the text before the first colon is used as the id; for example "k1:3"
				// becomes "k1".
				var kpiaggs = _kpis.GetKpis(UserId, relatedkpiids.Select(x => x.Split(':')[0]).ToArray(), toplevelonly: false) as KpiDto[];
				var kpis = _mapper.Map<KpiDto[], Kpi[]>(kpiaggs);
				if (kpiformat == "dictionary")
				{
					// Items holds a deferred projection, so the copies are built when the response
					// is enumerated.
					response.Items = kpis.Select(x => new Kpi 
					{ 
						Id = x.Id, 
						Items = x.Items, 
						Name = x.Name, 
						Properties = x.Properties, 
						RelatedLocation = string.Format("{0}/kpi?id={1}&hubid={2}&groupid={3}&kpiformat={4}", 
							apiroot, 
							HttpUtility.UrlEncode(x.Id),
							HttpUtility.UrlEncode(request.HubId), 
							HttpUtility.UrlEncode(request.GroupId),
							HttpUtility.UrlEncode(kpiformat)),
						ActivityLocation = string.Format("{0}/activity?entity={1}&before=&after=&max=20", apiroot, HttpUtility.UrlEncode(x.Id)),
						Index = x.Index
					});
				}
				else
				{
					response.Items = kpis.Select(x => new Kpi 
					{ 
						Id = x.Id, 
						Name = x.Name,  
						Goal = x.Goal, 
						Status = x.Status, 
						Trend = x.Trend, 
						TrendSet = x.TrendSet, 
						Value = x.Value, 
						ValueFormat = x.ValueFormat, 
						Visualization = x.Visualization, 
						RelatedLocation = string.Format("{0}/kpi?id={1}&hubid={2}&groupid={3}&kpiformat={4}",
							apiroot, 
							HttpUtility.UrlEncode(x.Id), 
							HttpUtility.UrlEncode(request.HubId), 
							HttpUtility.UrlEncode(request.GroupId),
							HttpUtility.UrlEncode(kpiformat)),
						ActivityLocation = string.Format("{0}/activity?entity={1}&before=&after=&max=20", apiroot, HttpUtility.UrlEncode(x.Id)),
						Index = x.Index
					});
				}
			}

			// Related dashboards are mapped only when the lookup returned a non-empty array, so
			// otherwise the field stays unset.
			if (relateddashboardresults != null && relateddashboardresults.Length > 0)
				response.RelatedDashboards = _mapper.Map<Velrania.Server.Indexes.OrderedRelatedDashboardsByKpi.Result[], KpiRelatedDashboard[]>(relateddashboardresults);

			return response;
		}
	}
}
