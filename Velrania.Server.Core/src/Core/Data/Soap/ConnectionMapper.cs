/*
 * AutoMapper profile mapping a DataConnectionDto onto the Soap Connection by matching member
 * names.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.Soap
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
