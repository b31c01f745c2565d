/*
 * Maps assets in both directions. The incoming map ignores Id, Created, Modified and Size, so a
 * transfer object cannot change the asset's identity, timestamps or size.
 */
using AutoMapper;
using Velrania.Server.Core.Assets;

namespace Velrania.Server.Core.Dto
{
    public class AssetMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<AssetDto, Asset>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.Created, a => a.Ignore())
                .ForMember(x => x.Modified, a => a.Ignore())
                .ForMember(x => x.Size, a => a.Ignore());

            CreateMap<Asset, AssetDto>();
        }
    }
}
