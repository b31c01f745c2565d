/*
 * AutoMapper profile for dashboard groups. Copying a DTO onto a DashboardGroup leaves Id, HubId
 * and Index untouched, so only the remaining same-named members are taken from the DTO.
 */
using System;
using System.Linq.Expressions;
using AutoMapper;

namespace Velrania.Server.Core.Dto
{
    public class DashboardGroupDtoMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<DashboardGroup, DashboardGroupDto>();
            CreateMap<DashboardGroupDto, DashboardGroup>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.HubId, a => a.Ignore())
                .ForMember(x => x.Index, a => a.Ignore())
                ;

            base.Configure();
        }
    }
}
