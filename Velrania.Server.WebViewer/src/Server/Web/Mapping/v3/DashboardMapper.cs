/*
 * AutoMapper profile mapping an incoming dashboard request onto the server's dashboard record, and
 * that record back to the client dashboard type.
 */
namespace Velrania.Server.Web.Mapping.v3
{
    using AutoMapper;

    using Velrania.Server.Core;
    using Velrania.Server.Core.Dto;
    using Velrania.Shared.Models.Dto.v3;

    using Dashboard = Velrania.Server.Core.Dashboard;

    /// <summary>
    /// The bare name Dashboard here means the server type through the using alias, so the client
    /// type is spelled in full below.
    /// </summary>
    public class DashboardMapper : Profile
    {
        protected override void Configure()
        {
            // Renames fields whose names differ between the two types; DataSources is converted
            // element by element through the DataSourceItem map below.
            CreateMap<DashboardRequest, DashboardDto>()
                  .ForMember(x => x.DefinitionString, a => a.MapFrom(s => s.Definition))
                  .ForMember(x => x.DashboardGroupId, a => a.MapFrom(s => s.Group))
                  .ForMember(x => x.HubId, a => a.MapFrom(s => s.Hub))
                  .ForMember(x => x.ThumbnailRequested, a => a.MapFrom(s => s.GenerateThumbnail))
                  .ForMember(x => x.StyleName, a => a.MapFrom(s => s.Style))
                  .ForMember(x => x.DataSourceItems, a => a.MapFrom(s => s.DataSources));

            // These element maps let AutoMapper convert the nested data item and data source
            // collections of the request.
            CreateMap<DataItem, DashboardDataItem>();
            CreateMap<DataSourceItem, DashboardDataSource>();

            // The server record's Guid becomes the client Id, and StyleName becomes Style.
            CreateMap<Dashboard, Shared.Models.Dto.v3.Dashboard>()
                  .ForMember(x => x.Id, a => a.MapFrom(s => s.Guid))
                  .ForMember(x => x.Style, a => a.MapFrom(s => s.StyleName));
        }
    }
}
