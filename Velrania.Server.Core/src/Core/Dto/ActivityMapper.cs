/*
 * Maps activities in both directions. When a transfer object is read in, Id, AuthorName,
 * EntityName and Created are ignored, so those members keep whatever the target activity already
 * holds.
 */
using AutoMapper;

namespace Velrania.Server.Core.Dto
{
    public class ActivityMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<ActivityDto, Activity>()
                .ForMember(x => x.Id, a => a.Ignore())
                .ForMember(x => x.AuthorName, a => a.Ignore())
                .ForMember(x => x.EntityName, a => a.Ignore())
                .ForMember(x => x.Created, a => a.Ignore());

            CreateMap<Activity, ActivityDto>();
        }
    }
}
