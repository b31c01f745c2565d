/*
 * Fetches data for a batch of data items on a dashboard and returns it in the v2 shape. Each
 * item's parameters are copied into the service's parameter type, and the data service is called
 * once for the whole batch. JSON object payloads are turned into CSV, and the results are mapped
 * with AutoMapper. On success, the dataitems key is added to the dashboard's key list.
 */
using AutoMapper;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using Velrania.Shared.Models.Dto.v2;
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.ServiceInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataItem = Velrania.Shared.Models.Dto.v2.DataItem;

namespace Velrania.Server.WebApi.v2.Services
{
    [Auth.TokenRequestFilter]
    public class DataItemService : Service
    {
        readonly IDataService _data;
        IMappingEngine _mapper;
        readonly ICacheClient _cache;

        public DataItemService(IDataService data, IMappingEngine mapper, ICacheClient cache)
        {
            this._data = data;
            this._mapper = mapper;
            this._cache = cache;
        }

        // POST
        //  Url: "/api2/data/item"
        //  Return code: 200 OK

        public object Post(DataItemRequest request)
        {
            // Recorded in the dashboard's key list below, so clearing the dashboard also removes
            // any entry under this key.
            var cachekey = UrnId.CreateWithParts("dataitems", request.DashboardGuid);
            // Without a dashboard guid there is no list to join, so the relationship step is
            // skipped.
            var dashboardkey = request.DashboardGuid != null ? UrnId.CreateWithParts("dashboard", request.DashboardGuid) : null;

            // Convert request into service format

            IDictionary<string, DataParameter[]> parameters = request.Items.ToDictionary(
                i => i.Guid,
                i => {
                    // Items are keyed by guid, so two items with the same guid make ToDictionary
                    // throw; items without parameters get an empty array.
                    var list = new List<DataParameter>();
                    if (i.Parameters != null)
                    {
                        foreach (var p in i.Parameters)
                        {
                            list.Add(new DataParameter { Name = p.Name, Type = p.Type, Value = p.Value });
                        }
                    }
                    return list.ToArray();
                } 
            );

            // Process it

            var items = _data.GetData(Request.Items["uid"].ToString(), request.DashboardGuid, parameters);

            // Any result other than an array of data results, such as an error text, becomes an
            // error response.
            if (items is Indexes.DataItems.Result[])
            {
                var result = items as Indexes.DataItems.Result[];

                // Def converts
                foreach (var r in result)
                {
                    var data = r.Data;

                    if (data != null)
                    {
                        // Only text that starts with { and ends with } is parsed as JSON into a
                        // table and rewritten as CSV; other text is kept as is.
                        if (data.StartsWith("{") && data.EndsWith("}"))
                        {
                            var dataTable = DataUtil.DeserializeFromJson(data);

                            data = DataUtil.SerializeToCsv(dataTable);
                        }
                        // The converted text is written back onto the result before mapping, so
                        // the response carries the CSV form.
                        r.Data = data;
                    }
                }

                var dataresponse = new DataItemResponse();

                dataresponse.Result = _mapper.Map<Indexes.DataItems.Result[], DataItem[]>(result).ToList();

                // Save dashboard -> cache relationship
                if (dashboardkey != null)
                {
                    v3.Services.CacheAwareService.CacheRelateToDashboard(request.DashboardGuid, cachekey, this._cache);
                }

                return dataresponse;
            }
            else
            {
                return new DataItemResponse
                {
                    Error = new Error
                    {
                        Message = (items ?? "").ToString()
                    }
                };
            }
        }
    }
}
