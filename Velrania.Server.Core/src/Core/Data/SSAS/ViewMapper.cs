/*
 * Registers maps onto SSAS views from both the data view transfer object and the base data view,
 * copying every matching member.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.SSAS
{
    public class ViewMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<DataViewDto, View>();
            CreateMap<DataView, View>();

            base.Configure();
        }
    }
}
