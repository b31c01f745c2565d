/*
 * Serves one stored file of an asset, named by asset Id and item Key, as raw bytes with a content
 * type taken from the key's extension. The bytes are cached under a key shared by all users. The
 * access verdict and any error are kept under keys that include the caller, so access is checked
 * per user before the shared copy is served.
 */
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models.Dto.v3;

namespace Velrania.Server.WebApi.v3.Services
{
    [TokenRequestFilter]
    public class AssetItemService : CacheAwareService
    {
        #region Constructors

        public AssetItemService(IAssetService assets, ICacheClient cache) : base(cache)
        {
            _assets = assets;
        }

        #endregion

        #region Fields

        private readonly IAssetService _assets;

        #endregion

        #region Base Methods

        public object Get(AssetItemRequest request)
        {
            CacheKey = UrnId.CreateWithParts("assetitem", request.Id, request.Key, "v3");
            CacheErrorKey = UrnId.CreateWithParts("assetitem-error", UserId, request.Id, request.Key, "v3");
            CacheAccessKey = UrnId.CreateWithParts("assetitem-access", UserId, request.Id, request.Key, "v3");

            // The checks run in order and stop at the first failure: missing Id or Key, then an
            // error already recorded for this user and item, then the asset service's access
            // check. The shared cache is consulted only after all three pass.
            if (RequiredArgsMissing(() => request.Id, () => request.Key) || HasCachedError() || CannotAccess(() => _assets.CheckAccess(UserId, request.Id)))
            {
                return Error;
            }

            if (this.CacheHit<byte[]>())
            {
                // The type comes from the lower-cased key: "Logo.PNG" gives image/png and
                // "site.css" gives text/css. Anything other than .png, .jpg or .css is sent as
                // application/octet-stream.
                return new HttpResult(Cached, request.Key.ToLowerInvariant().EndsWith(".png") ? "image/png" :
                    request.Key.ToLowerInvariant().EndsWith(".jpg") ? "image/jpeg" :
                    request.Key.ToLowerInvariant().EndsWith(".css") ? "text/css" : "application/octet-stream");
            }

            var data = _assets.GetAssetItem(UserId, request.Id, request.Key);

            // The asset service hands back a stream factory. The stream is opened here and
            // disposed once its bytes have been read.
            if (data is System.Func<System.IO.Stream>)
            {
                using (var x = (data as System.Func<System.IO.Stream>)())
                {
                    var bytes = x.ToBytes();

                    // The bytes are cached before returning, so later requests for the same Id and
                    // Key skip the asset service for any user who passes the access check.
                    CacheSet<byte[]>(bytes);

                    return new HttpResult(bytes, request.Key.ToLowerInvariant().EndsWith(".png") ? "image/png" :
                    request.Key.ToLowerInvariant().EndsWith(".jpg") ? "image/jpeg" :
                    request.Key.ToLowerInvariant().EndsWith(".css") ? "text/css" : "application/octet-stream");
                }
            }
            else
            {
                // A string result gets a generic error message, and any other result that is not a
                // stream is answered as not found.
                if (data is string)
                {
                    return CreateCachedError(new Error { Message = "A problem occured" });
                }
                else
                {
                    return CreateCachedError(404, "Not found");
                }
            }
        }

        #endregion
    }

}
