/*
 * Lists a dashboard's data sources for the user and maps them to response items. Each item gets a
 * link to the data/item route, with the dashboard guid as a query value. Nothing is read from or
 * written to the cache here.
 */
using AutoMapper;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.WebApi.Extensions;
using Velrania.Shared.Models.Dto.v3;
using ServiceStack.CacheAccess;
using System.Linq.Expressions;

namespace Velrania.Server.WebApi.v3.Services
{
	[TokenRequestFilter]
	public class DataSourceService : CacheAwareService
	{
		#region Service initialization

		private readonly IDashboardService _dashboards;
		private readonly IMappingEngine _mapper;

		public DataSourceService(IDashboardService dashboards, IMappingEngine mapper, ICacheClient cache) 
			: base(cache)
		{
			_dashboards = dashboards;
			_mapper = mapper;
		}

		#endregion

		public object Get(DataSourcesRequest request)
		{
			object results = _dashboards.GetDataSources2(UserId, request.Guid);
			// Any result that is not a sequence of data source DTOs is treated as an error, and
			// its text becomes the message.
			if (!(results is System.Collections.Generic.IEnumerable<Core.Dto.DataSourceItemDto>))
				return new DataSourcesResponse { Error = new Error { Message = (results ?? "").ToString() } };
			var serviceroot = Request.GetRouteRoot();
			var datasourceitems = _mapper.Map<System.Collections.Generic.IEnumerable<Core.Dto.DataSourceItemDto>, System.Collections.Generic.IEnumerable<DataSourceItem>>(results as System.Collections.Generic.IEnumerable<Core.Dto.DataSourceItemDto>);
			foreach (var d in datasourceitems)
				d.DataItemLocation = string.Format("{0}/data/item/{1}?dashboardguid={2}", serviceroot, d.Guid, request.Guid);
			var response = new DataSourcesResponse { DataSources = datasourceitems };
			CacheRelateToDashboard(request.Guid);
			return response;
		}
	}
}
