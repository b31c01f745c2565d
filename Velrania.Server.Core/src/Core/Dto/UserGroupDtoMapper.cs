/*
 * AutoMapper profile for user groups. HubId is read from OwningId, and mapping a DTO back ignores
 * both Id and OwningId, so neither can be changed through it.
 */
using System.Linq.Expressions;
using AutoMapper;

namespace Velrania.Server.Core.Dto
{
    public class UserGroupDtoMapper : Profile
    {
        protected override void Configure()
        {
            // UserGroup to UserGroupDto mapping
            CreateMap<UserGroup, UserGroupDto>()
                .ForMember(x => x.HubId, a => a.MapFrom(s => s.OwningId));

            // UserGroupDto to UserGroup mapping
            CreateMap<UserGroupDto, UserGroup>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.OwningId, a => a.Ignore())
                ;

            base.Configure();
        }
    }
}
