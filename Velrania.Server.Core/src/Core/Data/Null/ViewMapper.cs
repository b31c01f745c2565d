/*
 * Registers AutoMapper maps from the view DTO and from the base DataView to the placeholder view.
 */
using AutoMapper;

using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Data.Null
{
    public class ViewMapper : Profile
    {
        #region Protected Methods

        protected override void Configure()
        {
            CreateMap<DataViewDto, View>();

            CreateMap<DataView, View>();

            base.Configure();
        }

        #endregion Protected Methods
    }
}
