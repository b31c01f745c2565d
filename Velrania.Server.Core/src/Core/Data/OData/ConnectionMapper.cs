/*
 * AutoMapper profile that maps the connection DTO onto the OData connection type.
 */
using AutoMapper;

using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.OData
{
    public class ConnectionMapper : Profile
    {
        #region Protected Methods

        protected override void Configure()
        {
            CreateMap<DataConnectionDto, Connection>();

            base.Configure();
        }
        #endregion
    }
}
