/*
 * AutoMapper profile that maps the connection DTO onto the ODBC connection type, then runs the
 * base profile setup.
 */
using AutoMapper;

using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.Odbc
{
    public class ConnectionMapper : Profile
    {
        #region Constructors

        #endregion

        #region Protected Methods

        protected override void Configure()
        {
            CreateMap<DataConnectionDto, Connection>();

            base.Configure();
        }
        #endregion
    }
}
