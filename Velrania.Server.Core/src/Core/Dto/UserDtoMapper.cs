/*
 * AutoMapper profile between User and UserDto. IsPasswordSet is computed by
 * UserPasswordSetValueResolver, and mapping back never overwrites Id or IsLockedOut.
 */
using System.Linq.Expressions;
using AutoMapper;

namespace Velrania.Server.Core.Dto
{
    public class UserDtoMapper : Profile
    {
        protected override void Configure()
        {
            // User to UserDto mapping
            CreateMap<User, UserDto>()
                .ForMember(x => x.IsPasswordSet, a => a.ResolveUsing<UserPasswordSetValueResolver>());

            // UserDto to User mapping
            CreateMap<UserDto, User>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.IsLockedOut, a => a.Ignore())
                ;

            base.Configure();
        }
    }

    /// <summary>
    /// Reports a password as set whenever PasswordHash is non-null, whatever its content.
    /// </summary>
    public class UserPasswordSetValueResolver : ValueResolver<User, bool>
    {
        protected override bool ResolveCore(User source)
        {
            return source.PasswordHash != null;
        }
    }
}
