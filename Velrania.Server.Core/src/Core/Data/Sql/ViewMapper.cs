/*
 * AutoMapper profile mapping a DataViewDto or a general DataView onto the Sql View type.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.Sql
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
