/*
 * Lists the entries of an asset container in a hub for one asset type and turns each entry into a
 * link the client can follow. Containers link back to this browse endpoint with the entry as
 * parent, and assets link to the asset endpoint. Entries arrive from the asset service as
 * "id:name" strings.
 */
using ServiceStack.ServiceHost;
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
    public class AssetBrowseService : CacheAwareService
    {
        #region Constructors

        public AssetBrowseService(IAssetService assets)
        {
            _assets = assets;
        }

        #endregion

        #region Fields

        private readonly IAssetService _assets;

        #endregion

        #region Base Methods

        public object Get(AssetBrowseRequest request)
        {
            if (RequiredArgsMissing(() => request.Hub, () => request.AssetType))
            {
                return Error;
            }

            // The hub id is passed through EnsureStartsWith with the "hub/" prefix, and this same
            // value goes into every generated link.
            var hub = request.Hub.EnsureStartsWith("hub/");
            var data = _assets.Browse(UserId, request.AssetType, hub, request.Parent);

            // A string result is the service's failure signal, and its text is not passed on to
            // the caller.
            if (data is string)
            {
                return new ErrorResponse
                {
                    Error = new Error
                    {
                        Message = "An error occured"
                    }
                };
            }

            var apiroot = Request.GetRouteRoot();
            // The projection is deferred and runs when Items is enumerated. Each entry is split at
            // its first colon: "asset/12:Logo" gives Id "asset/12", Name "Logo", a link to
            // asset?hub=…&id=asset%2f12 and Object "asset". "assetcontainer/3:Icons" gives a
            // browse link with parent=assetcontainer%2f3 and Object "container".
            var wrapper = (data as string[]).Select(x => 
            {
                var split = x.Split(new[] { ':' }, 2);

                return new AssetBrowseItem
                {
                    Id = split[0],
                    Location = split[0].StartsWith("asset/") ? 
                        string.Format("{0}/asset?hub={1}&id={2}", apiroot, HttpUtility.UrlEncode(hub), HttpUtility.UrlEncode(split[0])) :
                        string.Format("{0}/asset/browse?hub={1}&parent={2}&assettype={3}", apiroot, HttpUtility.UrlEncode(hub), HttpUtility.UrlEncode(split[0]), HttpUtility.UrlEncode(request.AssetType)),
                    Name = split[1],
                    Object = split[0].StartsWith("assetcontainer/") ? "container" : "asset",
                    Type = request.AssetType
                };
            });

            return RequestContext.ToOptimizedResult(new AssetBrowseResponse { Items = wrapper });
        }

        #endregion
    }

}
