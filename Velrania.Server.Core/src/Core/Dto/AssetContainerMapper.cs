/*
 * Maps asset containers in both directions. The incoming map never sets Id, Created, Modified or
 * NumberOfAssets, so the target keeps its own values for these, while the outgoing map copies
 * every matching member.
 */
using AutoMapper;
using Velrania.Server.Core.Assets;

namespace Velrania.Server.Core.Dto
{
    public class AssetContainerMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<AssetContainerDto, AssetContainer>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.Created, a => a.Ignore())
                .ForMember(x => x.Modified, a => a.Ignore())
                .ForMember(x => x.NumberOfAssets, a => a.Ignore());

            CreateMap<AssetContainer, AssetContainerDto>();
        }
    }
}
