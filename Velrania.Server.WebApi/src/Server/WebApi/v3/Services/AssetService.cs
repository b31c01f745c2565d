/*
 * Describes one asset of a hub as the list of its stored items, each with its hash and a link that
 * fetches the item by asset id and key. The asset is loaded through the asset service for the
 * caller. A failed load is reported in the response's Error field rather than as a separate error
 * type.
 */
using ServiceStack.CacheAccess;
using ServiceStack.ServiceInterface;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.WebApi.Extensions;
using Velrania.Shared.Models.Dto.v3;
using System.Linq;
using System.Web;

namespace Velrania.Server.WebApi.v3.Services
{
    [TokenRequestFilter]
    public class AssetService : CacheAwareService
    {
        #region Constructors

        public AssetService(IAssetService assets, ICacheClient cache) : base(cache)
        {
            _assets = assets;
        }

        #endregion

        #region Fields

        private readonly IAssetService _assets;

        #endregion

        #region Base Methods

        public AssetResponse Get(AssetRequest request)
        {
            var hub = request.Hub.EnsureStartsWith("hub/");
            var data = _assets.Load(UserId, hub, request.Id);

            // Anything other than an AssetDto counts as a failure. A string result is copied into
            // Data, a null becomes an empty string, and any other object leaves Data null.
            if (data is Server.Core.Dto.AssetDto == false)
            {
                return new AssetResponse
                {
                    Error = new Error
                    {
                        Message = "A problem occurred",
                        Data = (data ?? "") as string
                    }
                };
            }

            var asset = data as Server.Core.Dto.AssetDto;

            // There is one AssetItem per entry in Infos, all sharing the asset's type and name.
            // Each link carries the URL-encoded asset id and entry name, and an asset with no
            // infos gives an empty array.
            return new AssetResponse
            {
                Items = asset.Infos.Select(x => new AssetItem
                {
                    AssetType = asset.AssetType,
                    Name = asset.Name,
                    Key = x.Name,
                    Hash = x.Hash,
                    Location = string.Format("{0}/asset/item?id={1}&key={2}",
                        Request.GetRouteRoot(), HttpUtility.UrlEncode(asset.Id), HttpUtility.UrlEncode(x.Name))
                }).ToArray()
            };
        }

        #endregion
    }

}
