/*
 * AutoMapper profile that maps Dashboard to two DTO shapes and back. The reverse map ignores the
 * id, group, hub and visibility fields, so an incoming DashboardDto cannot change them.
 */
using System.Linq.Expressions;
using AutoMapper;

namespace Velrania.Server.Core.Dto
{
    public class DashboardDtoMapper : Profile
    {
        protected override void Configure()
        {
            // Dashboard mapping
            CreateMap<Dashboard, DashboardInfoDto>();
            CreateMap<DashboardDto, Dashboard>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.DashboardGroupId, a => a.Ignore())
                .ForMember(x => x.HubId, a => a.Ignore())
                .ForMember(x => x.Hidden, a => a.Ignore())
                ;
            CreateMap<Dashboard, DashboardDto>();

            base.Configure();
        }
    }
}
