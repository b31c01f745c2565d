/*
 * Registers an AutoMapper profile that copies one Instance onto another while keeping the
 * destination's Id.
 */
namespace Velrania.Server.Core.Services
{
    using AutoMapper;
    using Dto;

    public class InstanceMapper : Profile
    {
        protected override void Configure()
        {
            CreateMap<Instance, Instance>()
                .ForMember(x => x.Id, a => a.Ignore());
                
            base.Configure();
        }
    }
}
