/*
 * Answers with the stored hash of each requested data item, looked up for the caller. Duplicates
 * are removed from the request before the lookup. A failed lookup comes back in the response's
 * Error field rather than as a separate error type.
 */
using AutoMapper;
using ServiceStack.CacheAccess;
using System.Linq;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models.Dto.v3;
using static Velrania.Server.Indexes.DataItems;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.WebApi.Services.v3
{
    [TokenRequestFilter]
    public class DataHashService : Velrania.Server.WebApi.v3.Services.CacheAwareService
    {
        #region Constructors

        public DataHashService(IDataService data, IMappingEngine mapper, ICacheClient cache) : base(cache)
        {
            _data = data;
            _mapper = mapper;
        }

        #endregion

        #region Fields

        private readonly IDataService _data;
        private readonly IMappingEngine _mapper;

        #endregion

        #region Base Methods

        public DataHashResponse Post(DataHashRequest request)
        {
            // Duplicate guids are removed first, so ["a","a","b"] is looked up as ["a","b"].
            var response = _data.LookupDataItems(UserId, request.Guids.Distinct().ToArray());

            // Any result other than a Result array is an error. Its ToString becomes the message,
            // and a null gives an empty one.
            if (response is Result[] == false)
            {
                return new DataHashResponse
                {
                    Error = new Error
                    {
                        Message = (response ?? "").ToString()
                    }
                };
            }

            return new DataHashResponse
            {
                Items = (response as Result[]).Select(x => new HashedItem { Id = x.Guid, Hash = x.Hash }).ToArray()
            };
        }

        #endregion
    }

}
