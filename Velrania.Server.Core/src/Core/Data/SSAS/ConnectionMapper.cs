/*
 * Registers an AutoMapper profile that maps data connection transfer objects onto SSAS
 * connections, copying every matching member.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.SSAS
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
