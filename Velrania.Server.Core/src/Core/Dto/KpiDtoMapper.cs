/*
 * AutoMapper profile between Data.Kpi and KpiDto. The forward map rebuilds Properties, and the
 * reverse map keeps Id, Index, HubId and AuthorizationPath from being overwritten.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;

namespace Velrania.Server.Core.Dto
{
    public class KpiDtoMapper : Profile
    {
        protected override void Configure()
        {
            // Kpi to KpiDto mapping
            CreateMap<Data.Kpi, KpiDto>()
                .ForMember(x => x.Properties, a => a.ResolveUsing(s => 
                    {
                        // Ensure that we have a non-empty visualization value
                        var props = s.Properties.ToDictionary(p => p.Key, p => p.Value);

                        // Properties are copied into a new dictionary, so the Kpi's own collection
                        // is not altered. A missing or null "Visualization" entry becomes "none",
                        // so {"Color":"red"} maps to {"Color":"red","Visualization":"none"}.
                        if (!props.Keys.Contains("Visualization") || props["Visualization"] == null)
                        {
                            props["Visualization"] = "none";
                        }

                        return props;
                    }));

            // KpiDto to Kpi mapping
            CreateMap<KpiDto, Data.Kpi>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.Index, a => a.Ignore())
                .ForMember(x => x.HubId, a => a.Ignore())
                .ForMember(x => x.AuthorizationPath, a => a.Ignore())
                ;

            base.Configure();
        }
    }
}
