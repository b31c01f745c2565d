/*
 * AutoMapper profile between Hub and HubDto.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;

namespace Velrania.Server.Core.Dto
{
    public class HubDtoMapper : Profile
    {
        protected override void Configure()
        {
            // Roles is ignored. MemberCount counts all members and PublisherCount only those with
            // IsPublisher true, so 5 members with 2 publishers give 5 and 2.
            CreateMap<Hub, HubDto>()
                .ForMember(x => x.Roles, a => a.Ignore())
                .ForMember(x => x.MemberCount, a => a.MapFrom(s => s.Members.Count()))
                .ForMember(x => x.PublisherCount, a => a.MapFrom(s => s.Members.Count(x => x.IsPublisher == true)))
                ;
            // Mapping back never overwrites the hub's Id or AuthorizationPath.
            CreateMap<HubDto, Hub>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.AuthorizationPath, a => a.Ignore())
                ;

            base.Configure();
        }
    }
}
