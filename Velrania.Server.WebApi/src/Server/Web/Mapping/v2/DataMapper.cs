/*
 * AutoMapper profile for v2 data items and data sources, with the rules of the v3 profile: an item
 * takes its document's name where it has one, parameters and data sources map by matching names.
 */
using AutoMapper;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Shared.Models.Dto.v2;
using DataItem = Velrania.Shared.Models.Dto.v2.DataItem;
using Result = Velrania.Server.Indexes.DataItems.Result;

namespace Velrania.Server.Web.Mapping.v2
{
	public class DataMapper : Profile
	{
		protected override void Configure()
		{
			CreateMap<DataParameter, DataItemParameter>();

			CreateMap<Result, DataItem>()
				.ForMember(x => x.Name, a => a.MapFrom(s => s.DocumentName ?? s.Name));

			CreateMap<DataSourceItemDto, DataSourceItem>();
		}
	}
}
