/*
 * AutoMapper profile mapping a DataConnectionDto onto the Sql Connection by matching member names.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.Sql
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
