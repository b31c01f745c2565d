/*
 * Maps core activity records to v2 activity DTOs and fills three link fields computed from each
 * source record.
 */
using System;
using System.Linq.Expressions;
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Shared.Models.Dto.v2;

namespace Velrania.Server.Web.Mapping.v2
{
	public class ActivityMapper : Profile
	{
		protected override void Configure()
		{
			base.CreateMap<ActivityDto, Activity>()
				.ForMember(
					x => x.ManageLocation,
					a => a.ResolveUsing(
						s =>
						{
							// A writable activity with Id 5 gives "/api2/activity?id=5&comment=",
							// and a read-only activity gets null.
							if (!s.ReadOnly)
							{
								return string.Format("/api2/activity?id={0}&comment=", s.Id);
							}

							return null;
						}))
				.ForMember(
					x => x.EntityLocation,
					a => a.ResolveUsing(
						s =>
						{
							// Only KPI activity gets a link, and Tag fills its groupid parameter.
							if (s.EntityType == "kpi")
							{
								return string.Format("/api2/kpi?id={0}&hubid={1}&groupid={2}",
								                     s.EntityId, s.HubId, s.Tag);
							}

							return null;
						})
				).ForMember(
					x => x.AvatarLocation,
					a => a.ResolveUsing(
						s =>
						{
							// AuthorId "user/12" becomes "/api2/user/12/avatar?size=", with the
							// size value left empty.
							return string.Format("/api2/user/{0}/avatar?size=",
							                     s.AuthorId.Replace("user/", ""));
						}));
		}
	}
}
