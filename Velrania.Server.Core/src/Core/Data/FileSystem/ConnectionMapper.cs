/*
 * AutoMapper profile that maps a connection DTO onto the folder-based connection type, then runs
 * the base profile setup.
 */
using AutoMapper;

using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.FileSystem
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
