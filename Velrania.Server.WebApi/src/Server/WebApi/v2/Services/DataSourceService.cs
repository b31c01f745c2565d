/*
 * Returns a dashboard's data sources for the calling user, mapped to the v2 shape with AutoMapper.
 * A result that is not a data source list gives an empty error. After a successful load the
 * datasources key is added to the dashboard's key list and the data sources are returned. When
 * the load throws, the exception is passed on to the caller.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.v3.Services;
using Velrania.Shared.Models.Dto.v2;
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.Service;
using ServiceStack.ServiceInterface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.WebApi.v2.Services
{
    [Auth.TokenRequestFilter]
    public class DataSourceService : Service
    {
        readonly IDashboardService _dashboards;
        readonly IMappingEngine _mapper;
        readonly ICacheClient _cache;

        public DataSourceService(IDashboardService dashboards, IMappingEngine mapper, ICacheClient cache)
        {
            this._dashboards = dashboards;
            this._mapper = mapper;
            this._cache = cache;
        }

        // POST
        //  Url: "/api2/data/classifier"
        //  Return code: 200 OK

        public object Post(DataSourcesRequest request)
        {
            // Get from node

            var cachekey = UrnId.CreateWithParts("datasources", request.Guid);
            // The raw uid item is kept as is and turned into text only at the call below.
            var execid = Request.Items["uid"];

            // Process request - the Magic Begins

            DataSourcesResponse outFormat;
            try
            {
                var data = _dashboards.GetDataSources2(execid.ToString(), request.Guid);

                // A non-list result, such as an error text, gives an error with no code or
                // message.
                if (!(data is IEnumerable<DataSourceItemDto>))
                {
                    return new DataSourcesResponse
                    {
                        Error = new Error()
                    };
                }

                var results = _mapper.Map<IEnumerable<DataSourceItemDto>, IEnumerable<DataSourceItem>>(data as IEnumerable<DataSourceItemDto>);

                outFormat = new DataSourcesResponse
                {
                    Error = null,
                    DataSources = results
                };
            }
            catch (Exception)
            {
                // Nothing more we can do, at least not here.  Can decorate error log in .Configure
                throw;
            }

            // Save relationship: dashboard -> cache key

            // Reached only after the call above has loaded a data source list.
            v3.Services.CacheAwareService.CacheRelateToDashboard(request.Guid, cachekey, this._cache);

            // Return the loaded data sources.
            return outFormat;
        }
    }
}
