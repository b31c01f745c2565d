/*
 * AutoMapper profile that maps a DataConnectionDto onto a SharePoint Connection, copying members
 * whose names match.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.SharePoint
{
    public class ConnectionMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<DataConnectionDto, Connection>();

            base.Configure();
        }
    }
}
