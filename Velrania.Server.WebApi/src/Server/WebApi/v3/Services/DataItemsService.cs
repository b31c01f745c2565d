/*
 * Returns data for several dashboard data items in one call. Each item is keyed by its Guid, with
 * its parameters copied into a DataParameter array; an item without parameters gets an empty
 * array. Duplicate Guids make ToDictionary throw. The user id comes from the request's "uid" item.
 * A result that is not a Result[] becomes an error message. Otherwise results are mapped to
 * DataItem and, when a dashboard is named, related to it in the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Interfaces;
using static Velrania.Server.Indexes.DataItems;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models.Dto.v3;
using DataItem = Velrania.Shared.Models.Dto.v3.DataItem;
using ServiceStack.CacheAccess;
using Velrania.Server.WebApi.Extensions;

namespace Velrania.Server.WebApi.v3.Services
{
	[TokenRequestFilter]
	public class DataItemsService : CacheAwareService
	{
		private readonly IDataService _data;
		private readonly IMappingEngine _mapper;

		public DataItemsService(IDataService data, IMappingEngine mapper, ICacheClient cache) : base(cache)
		{
			_data = data;
			_mapper = mapper;
		}

		public DataItemsResponse Any(DataItemsRequest request)
		{
			var d = request.Items.ToDictionary(
				i => i.Guid, 
				v => (v.Parameters ?? new List<DataItemParameter>()).Select(p => new DataParameter() { Name = p.Name, Type = p.Type, Value = p.Value }).ToArray());

		    var result = _data.GetData(Request.Items["uid"].ToString(), request.DashboardGuid, d);

			var success = (result is Result[]);

			if (!success)
			{
				// A null result gives an empty error message through the ?? fallback.
				return new DataItemsResponse { Error = new Error { Message = (result ?? "").ToString() } };
			}

            var response = new DataItemsResponse();
            response.Result = _mapper.Map<Result[], DataItem[]>(result as Result[])
                                     .ToList();

		    if (request.DashboardGuid != null)
                this.CacheRelateToDashboard(request.DashboardGuid);

            return response;
		}
	}
}
