/*
 * AutoMapper profile mapping both a DataViewDto and a general DataView onto the SharePoint View
 * type.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.SharePoint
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
