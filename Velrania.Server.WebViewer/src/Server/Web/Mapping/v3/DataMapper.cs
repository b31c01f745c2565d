/*
 * AutoMapper profile mapping server data parameters, search results and data source records onto
 * client types, and mapping client data items and responses onto their own type. DataItem here
 * means the client type through the using alias.
 */
namespace Velrania.Server.Web.Mapping.v3
{
    using AutoMapper;

    using Velrania.Server.Core.Data;
    using Velrania.Server.Core.Dto;
    using static Velrania.Server.Indexes.DataItems;
    using Velrania.Shared.Models.Dto.v3;

    using DataItem = Velrania.Shared.Models.Dto.v3.DataItem;

    public class DataMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<DataParameter, DataItemParameter>();
            
            // Name falls back to Name only when DocumentName is null, so an empty DocumentName is
            // kept. Include routes a ParameterizedResult mapped as a Result to the map declared
            // next.
            CreateMap<Result, DataItem>()
                .ForMember(x => x.Name, a => a.MapFrom(s => s.DocumentName ?? s.Name))
                .Include<ParameterizedResult, DataItem>();
            
            CreateMap<ParameterizedResult, DataItem>();

            CreateMap<DataSourceItemDto, DataSourceItem>()
                .ForMember(x => x.EnableDataCache, a => a.MapFrom(s => s.AllowClientCaching));

            // Same-type maps let Mapper.Map produce a DataItemResponse or DataItem from another
            // instance of that type.
            CreateMap<DataItemResponse, DataItemResponse>();

            CreateMap<DataItem, DataItem>();
        }
    }
}
