/*
 * AutoMapper profile that turns activity records into client activities, building the paths a
 * client follows to comment, open the related KPI and fetch the author's avatar.
 */
namespace Velrania.Server.Web.Mapping.v3
{
    using AutoMapper;

    using Velrania.Server.Core.Dto;
    using Velrania.Shared.Models.Dto.v3;
    using System.Web;

    public class ActivityMapper : Profile
    {
        protected override void Configure()
        {
            // ManageLocation is set only for entries that are not read-only and ends with
            // "comment=" so comment text can be appended. EntityLocation is set only when
            // EntityType is "kpi", with Tag sent as groupid, so "kpi/5" becomes id=kpi%2f5.
            // AvatarLocation strips every "user/" from AuthorId, so "user/42" gives
            // /api3/user/42/avatar?size=.
            CreateMap<ActivityDto, Activity>()
                .ForMember(
                    x => x.ManageLocation, 
                    a => a.ResolveUsing(s => !s.ReadOnly ? string.Format("/api3/activity?id={0}&comment=", HttpUtility.UrlEncode(s.Id)) : null))
                .ForMember(
                    x => x.EntityLocation,
                    a => a.ResolveUsing(s => s.EntityType == "kpi" ? string.Format("/api3/kpi?id={0}&hubid={1}&groupid={2}", HttpUtility.UrlEncode(s.EntityId), HttpUtility.UrlEncode(s.HubId), HttpUtility.UrlEncode(s.Tag)) : null))
                .ForMember(
                    x => x.AvatarLocation,
                    a => a.ResolveUsing(s => string.Format("/api3/user/{0}/avatar?size=", s.AuthorId.Replace("user/", ""))));
        }
    }
}
