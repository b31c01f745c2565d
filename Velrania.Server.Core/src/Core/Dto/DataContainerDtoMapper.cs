/*
 * Maps data containers in both directions. Coming in, Id, HubId and ParentId are ignored, so of
 * the transfer object's members only Name reaches the target container.
 */
using AutoMapper;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Dto
{
    public class DataContainerDtoMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<DataContainer, DataContainerDto>();

            CreateMap<DataContainerDto, DataContainer>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.HubId, a => a.Ignore())
                .ForMember(x => x.ParentId, a => a.Ignore());

            base.Configure();
        }
    }
}
