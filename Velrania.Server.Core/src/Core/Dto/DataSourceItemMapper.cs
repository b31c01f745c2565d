/*
 * Maps dashboard data sources to this transfer object, and AllowClientCaching is always set to
 * true whatever the source holds.
 */
using AutoMapper;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Dto
{
    public class DataSourceItemMapper : Profile
    {
        protected override void Configure()
        {
            Mapper.CreateMap<DashboardDataSource, DataSourceItemDto>()
                  .ForMember(x => x.AllowClientCaching, a => a.UseValue(true));
        }
    }
}
