/*
 * Registers AutoMapper maps that turn KPI, dashboard and hub DTOs into Activity records, each
 * tagged with a fixed kind string, while Id and HubId are left unmapped.
 */
using Autofac;
using AutoMapper;
using Velrania.Server.Core.Dto;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.Core.Services
{
    public class ActivityMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<KpiDto, Activity>()
                .ForMember(x => x.Id, a => { a.Ignore(); })
                .ForMember(x => x.HubId, a => { a.Ignore(); })
                .ForMember(x => x.EntityId, a => { a.MapFrom(s => s.Id); })
                .ForMember(x => x.EntityType, a => { a.UseValue("kpi"); })
                .ForMember(x => x.EntityName, a => { a.MapFrom(s => s.Name); })
                .ForMember(x => x.State, 
                    a => { 
                        // State is built in a new dictionary copied from CurrentValues, so adding
                        // ValueFormat never changes the KPI's own values.
                        a.ResolveUsing(s => 
                        {
                            if(s.CurrentValues != null)
                            {
                                var result = new Dictionary<string, string>(s.CurrentValues);
                                // A ValueFormat already in CurrentValues is kept as is; otherwise
                                // the value stored under Properties' ValueFormat key is added.
                                if (!s.CurrentValues.Keys.Any(x => x == "ValueFormat"))
                                {
                                    result.Add("ValueFormat", s.Properties["ValueFormat"]);
                                }

                                return result;
                            }

                            // A KPI without CurrentValues gets a null State, even when its
                            // Properties hold a ValueFormat.
                            return null;
                        }); 
            });

            // Dashboards are identified by their Guid, unlike KPIs and hubs, which use Id.
            CreateMap<DashboardDto, Activity>()
                .ForMember(x => x.Id, a => { a.Ignore(); })
                .ForMember(x => x.HubId, a => { a.Ignore(); })
                .ForMember(x => x.EntityId, a => { a.MapFrom(s => s.Guid); })
                .ForMember(x => x.EntityType, a => { a.UseValue("dashboard"); })
                .ForMember(x => x.EntityName, a => { a.MapFrom(s => s.Name); });

            CreateMap<HubDto, Activity>()
                .ForMember(x => x.Id, a => { a.Ignore(); })
                .ForMember(x => x.HubId, a => { a.Ignore(); })
                .ForMember(x => x.EntityId, a => { a.MapFrom(s => s.Id); })
                .ForMember(x => x.EntityType, a => { a.UseValue("hub"); })
                .ForMember(x => x.EntityName, a => { a.MapFrom(s => s.Name); });
        }
    }
}
