/*
 * Handles v2 dashboard writes. Saving always answers 501 Not Implemented. Deleting resolves the
 * dashboard from its guid or path, deletes it and its assets, and clears every cache entry listed
 * for it. The cache-aware base supplies the caller's id, which the token filter sets, and the
 * cache cleanup.
 */
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.WebApi.v3.Services;
using Velrania.Shared.Models.Dto.v2;
using ServiceStack.CacheAccess;
using ServiceStack.Common.Web;
using ServiceStack.Service;
using ServiceStack.ServiceInterface;
using System.Net;

namespace Velrania.Server.WebApi.v2.Services
{
    [TokenRequestFilter]
    public class DashboardService : CacheAwareService
    {
        IDashboardService _dashboards;
        IAssetService _assets;

        public DashboardService(IDashboardService dashboards, IAssetService assets, ICacheClient cache) : base(cache) {
            _dashboards = dashboards;
            _assets = assets;
        }

        // POST
        //  Url: "/data/dashboard"
        //  Return code: 200 OK
        public object Post(DashboardRequest request)
        {
            // Every save through this endpoint gets 501 with a message asking for an updated
            // client.
            return new HttpError() { 
                  StatusCode = HttpStatusCode.NotImplemented, 
                  StatusDescription = "Updated client required."
            };
        }

        // Delete
        //  Url: "/data/dashboard"
        //  Return code: 204
        public object Delete(DashboardRequest request)
        {
            // Without a guid, the dashboard is looked up by hub, group and name; an empty result
            // falls through to an error with no message.
            var guid = request.Guid;
            if (string.IsNullOrEmpty(guid))
            {
                // The request might be by path, e.g] "/api2/dashboard?name=Untitled&group=TestOO&hub=test3
                // each part must be potentially resolved
                guid = _dashboards.ResolveGuidFromPath(this.UserId, request.Hub, request.Group, request.Name);
            }

            string message = null;

            // Ok to request a path?
            if (!string.IsNullOrEmpty(guid))
            {
                // Validate that the dashboard exists in the repo, and that the request has permission
                var resolvedguid = _dashboards.ResolveGuid(this.UserId, guid);

                // Guid could be a Guid or an Exception (just for debug)
                if (!string.IsNullOrEmpty(resolvedguid))
                {
                    // Go ahead
                    var res = _dashboards.Delete(this.UserId, resolvedguid);

                    // If null then worked, else exception message
                    if (res == null)
                    {
                        // Remove from non-standard store
                        _assets.DeleteForDashboard(this.UserId, guid);

                        // Remove relevant items from cache
                        this.RemoveDashboardRelatedItemsFromCache(guid);

                        // Success is a response whose Error is null.
                        return new DashboardResponse
                        {
                            Error = null
                        };
                    }
                    else
                    {
                        // Error occurred in Delete operation (hopefully not legit)
                        message = res;
                    }
                }
                else
                {
                    // Return resolution exception as cache message
                    message = resolvedguid;
                }
            }

            // Fall through error
            return new DashboardResponse
            {
                Error = new Error
                {
                    Message = message
                }
            };
        }
    }
}
