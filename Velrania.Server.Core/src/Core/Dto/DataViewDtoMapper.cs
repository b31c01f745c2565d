/*
 * Maps data views in both directions, and the outgoing map copies every matching member.
 */
using AutoMapper;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Dto
{
    public class DataViewDtoMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<DataView, DataViewDto>();

            // The incoming map ignores identity, hub, guids, connection, run history, next run
            // time and KpiId. A transfer object can therefore change only the remaining settings,
            // such as Properties, name, parameters, crontab, the flags and the other KPI members.
            CreateMap<DataViewDto, DataView>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.HubId, a => a.Ignore())
                .ForMember(x => x.Guid, a => a.Ignore())
                .ForMember(x => x.Guids, a => a.Ignore())
                .ForMember(x => x.DataConnectionId, a => a.Ignore())
                .ForMember(x => x.LastUpdate, a => a.Ignore())
                .ForMember(x => x.LastStatus, a => a.Ignore())
                .ForMember(x => x.LastError, a => a.Ignore())
                .ForMember(x => x.NextRunTime, a => a.Ignore())
                .ForMember(x => x.NextRunTime, a => a.Ignore())
                .ForMember(x => x.KpiId, a => a.Ignore());

            base.Configure();
        }
    }
}
