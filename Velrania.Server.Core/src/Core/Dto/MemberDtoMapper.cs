/*
 * AutoMapper profile producing a MemberDto from a User, a Member or another MemberDto. From a
 * User, UserId comes from Id and IsPasswordSet from UserPasswordSetValueResolver.
 */
using System.Linq.Expressions;
using AutoMapper;

namespace Velrania.Server.Core.Dto
{
    public class MemberDtoMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<User, MemberDto>()
                .ForMember(x => x.IsPasswordSet, a => a.ResolveUsing<UserPasswordSetValueResolver>())
                .ForMember(x => x.UserId, a => a.MapFrom(s => s.Id));
            CreateMap<Member, MemberDto>();
            CreateMap<MemberDto, MemberDto>();
            base.Configure();
        }
    }
}
