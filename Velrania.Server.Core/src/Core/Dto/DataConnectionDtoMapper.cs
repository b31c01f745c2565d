/*
 * Maps data connections in both directions. The incoming map leaves Id, HubId, DataType, Index and
 * ContainerId untouched on the target, so of the transfer object's members only Properties, Name
 * and Culture are copied.
 */
using AutoMapper;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Dto
{
    public class DataConnectionDtoMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<DataConnection, DataConnectionDto>();

            CreateMap<DataConnectionDto, DataConnection>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.HubId, a => a.Ignore())
                .ForMember(x => x.DataType, a => a.Ignore())
                .ForMember(x => x.Index, a => a.Ignore())
                .ForMember(x => x.ContainerId, a => a.Ignore());

            base.Configure();
        }
    }
}
