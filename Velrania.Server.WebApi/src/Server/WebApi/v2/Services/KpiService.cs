/*
 * Answers a request for one KPI by fetching that KPI, the KPIs browsed beneath it in its hub, and
 * the dashboards related to it within a group, then shaping them into a KpiResponse. Every lookup
 * goes through the injected IKpiService with the caller's execution identity, and AutoMapper turns
 * the returned DTOs into shared Kpi models. The requested format decides which fields each Kpi
 * carries: the dictionary format keeps Items and Properties, and any other format keeps the goal,
 * status, trend and value fields. The response is built inside a lambda that is handed to Cached
 * under a key made from the caller, the ids and the format.
 */
using System;
using System.Linq;
using AutoMapper;
using ServiceStack.CacheAccess;
using ServiceStack.ServiceInterface;
using ServiceStack.Common;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.Indexes;
using Velrania.Shared.Models.Dto.v2;
using Velrania.Server.Core.Dto;
using Velrania.Server.WebApi.Extensions;

namespace Velrania.Server.WebApi.v2.Services
{
    [TokenRequestFilter]
    public class KpiService : Service
    {
        private IKpiService _kpis;
        private IMappingEngine _mapper;

        private readonly ICacheClient _cache;

        public KpiService(IKpiService kpis, IMappingEngine mapper, ICacheClient cache)
        {
            _kpis = kpis;
            _mapper = mapper;

            _cache = cache;
        }

        /// <summary>
        /// Retrieves items for a KPI
        /// </summary>
        /// <param name="request">A KPI request object</param>
        /// <returns>A <see cref="KpiResponse"/> object</returns>
        /// <remarks>
        /// Session authentication is required for this service. The user must be authorized to access the hub that the KPI belongs to.
        /// </remarks>
        public object Get(KpiRequest request)
        {
            // The execution identity is read outside the lambda because it is both part of the
            // cache key and the first argument of every IKpiService call.
            var execid = Request.GetExecutionIdentity();

            // Only the exact text of KpiResponseFormat.dictionary selects the dictionary shape;
            // any other value, even one that is not in the enum, takes the value-field branch.
            var kpiformat = (Request as Velrania.Server.WebApi.v2.RestServiceRequest).GetRequestFormat(request);
           
            // The cache key joins caller, id, hub, group and format, for example
            // kpi-user/42?id=k7&hubid=h1&groupid=g2&kpiformat=dictionary, so each caller and
            // format gets its own entry.
            return new Func<KpiResponse>(() =>
            {
                var kpiresponse = new KpiResponse();

                // GetKpis takes an array of ids, and the as-cast yields null for any result that
                // is not a KpiDto[]. Kpi is only set when exactly one KPI comes back, but the
                // child and related lookups below still run either way.
                var kpi = _kpis.GetKpis(execid, new string[] {request.Id}, false) as KpiDto[];
                if (kpi is KpiDto[] && kpi.Length == 1)
                {
                    var kpitemp = _mapper.Map<KpiDto, Kpi>(kpi.Single());
                    // In dictionary format the KPI carries its raw Items and Properties. Its
                    // RelatedLocation points back at this endpoint with the same hub, group and
                    // format, so a client can drill down the same way.
                    if (kpiformat == KpiResponseFormat.dictionary.ToString())
                    {
                        kpiresponse.Kpi = new Kpi()
                        {
                            Id = kpitemp.Id,
                            Items = kpitemp.Items,
                            Name = kpitemp.Name, 
                            Properties = kpitemp.Properties,
                            RelatedLocation = string.Format("/api2/kpi?id={0}&hubid={1}&groupid={2}&kpiformat={3}", kpitemp.Id, request.HubId, request.GroupId, kpiformat),
                            ActivityLocation = string.Format("/api2/activity?entity={0}&before=&after=&max=20", kpitemp.Id),
                            Index = kpitemp.Index
                        };
                    }
                    else
                    {
                        // In value format the mapped display fields are copied instead of Items
                        // and Properties.
                        kpiresponse.Kpi = new Kpi()
                        {
                            Id = kpitemp.Id,
                            Name = kpitemp.Name,
                            Goal = kpitemp.Goal,
                            Status = kpitemp.Status,
                            Trend = kpitemp.Trend,
                            TrendSet = kpitemp.TrendSet,
                            Value = kpitemp.Value,
                            ValueFormat = kpitemp.ValueFormat,
                            Visualization = kpitemp.Visualization,
                            RelatedLocation = string.Format("/api2/kpi?id={0}&hubid={1}&groupid={2}&kpiformat={3}", kpitemp.Id, request.HubId, request.GroupId, kpiformat),
                            ActivityLocation = string.Format("/api2/activity?entity={0}&before=&after=&max=20", kpitemp.Id),
                            Index = kpitemp.Index
                        };
                    }
                    
                }

                // Browse returns the entries beneath this KPI in the hub as strings. Only the part
                // before the first colon is used as a KPI id, so an entry such as k7:3 becomes the
                // id k7.
                var items = _kpis.Browse(execid, request.HubId, request.Id, false) as string[];

                // Related dashboards are looked up by group and KPI id, not by hub.
                var related = _kpis.GetRelatedDashboards(execid, request.GroupId, request.Id, false) as OrderedRelatedDashboardsByKpi.Result[];

                if (items != null && items.Length > 0)
                {
                    // All children are fetched in one GetKpis call and mapped as a single array,
                    // then reshaped with the same two field sets as the parent.
                    var children = _kpis.GetKpis(execid, items.Select(x => x.Split(':')[0]).ToArray(), false) as KpiDto[];
                    var childkpis = _mapper.Map<KpiDto[], Kpi[]>(children);
                    if (kpiformat == KpiResponseFormat.dictionary.ToString())
                    {
                        kpiresponse.Items = childkpis.Select(x => new Kpi()
                        {
                            Id = x.Id,
                            Items = x.Items,
                            Name = x.Name,
                            Properties = x.Properties,
                            RelatedLocation = string.Format("/api2/kpi?id={0}&hubid={1}&groupid={2}&kpiformat={3}", x.Id, request.HubId, request.GroupId, kpiformat),
                            ActivityLocation = string.Format("/api2/activity?entity={0}&before=&after=&max=20", x.Id),
                            Index = x.Index
                        });
                    }
                    else
                    {
                        kpiresponse.Items = childkpis.Select(x => new Kpi()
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
                            RelatedLocation = string.Format("/api2/kpi?id={0}&hubid={1}&groupid={2}&kpiformat={3}", x.Id, request.HubId, request.GroupId, kpiformat),
                            ActivityLocation = string.Format("/api2/activity?entity={0}&before=&after=&max=20", x.Id),
                            Index = x.Index
                        });
                    }
                }

                // RelatedDashboards is only assigned when at least one related dashboard came
                // back; otherwise it keeps its default value.
                if (related != null && related.Length > 0)
                {
                    kpiresponse.RelatedDashboards = _mapper.Map<OrderedRelatedDashboardsByKpi.Result[], KpiRelatedDashboard[]>(related);
                }

                return kpiresponse;

            }).Cached("kpi-" + execid + "?id=" + request.Id + "&hubid=" + request.HubId + "&groupid=" + request.GroupId + "&kpiformat=" + kpiformat, _cache);
        }
    }

}
