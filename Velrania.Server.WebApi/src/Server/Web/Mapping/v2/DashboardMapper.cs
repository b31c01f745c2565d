/*
 * AutoMapper profile for v2 dashboards. Data items map by matching member names, while a
 * dashboard's Guid becomes Id and its StyleName becomes Style.
 */
using AutoMapper;
using Velrania.Server.Core;
using Velrania.Shared.Models.Dto.v2;

namespace Velrania.Server.Web.Mapping.v2
{
	public class DashboardMapper : Profile
	{
		#region Overrides of Profile
		protected override void Configure()
		{
			base.CreateMap<DataItem, DashboardDataItem>();

			base.CreateMap<Core.Dashboard, Velrania.Shared.Models.Dto.v2.Dashboard>()
				.ForMember(
					x => x.Id,
					a => a.MapFrom(s => s.Guid))
				.ForMember(
					x => x.Style,
					a => a.MapFrom(s => s.StyleName));
		}
		#endregion
	}
}
