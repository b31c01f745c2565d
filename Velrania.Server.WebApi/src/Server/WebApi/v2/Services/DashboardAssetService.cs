/*
 * Serves the asset list for one dashboard and answers from a shared cache when it can. Per-user
 * error and access entries are checked first. A recent failure is replayed, and a user who was
 * granted access before gets the shared cached response. Otherwise the assets are loaded and
 * flattened into one item per info entry. The response and the grant are then cached, and the
 * response key is added to the dashboard's key list so that clearing the dashboard also removes
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.ServiceInterface;
using Velrania.Server.Core.Interfaces;
using ServiceStack.Common;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v2;
using ServiceStack.CacheAccess;
using ServiceStack.ServiceHost;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.WebApi.v2.Services
{
    [Auth.TokenRequestFilter]
    public class DashboardAssetService : Service
    {
        /// <summary>
        /// Loads asset records for a user and dashboard; its result may be something other than an
        /// asset sequence, and that is treated as a failure.
        /// </summary>
        readonly IAssetService _assets;
        readonly ICacheClient _cache;

        public DashboardAssetService(IAssetService assets, ICacheClient cache)
        {
            this._assets = assets;
            this._cache = cache;
        }

        // GET
        //  Url: "/api2/asset/item"
        //  Return code: 200 OK

        public object Get(DashboardAssetsRequest request)
        {
            // Validate parameters

            if (request.Guid == null)
            {
                // A missing guid is reported as code 1100, with the argument name as Data, before
                // any cache key is built from it.
                return new AssetResponse { Error = new Error { Code = ErrorCodes.RequiredArgumentMissing, Data = "DashboardGuid" } };
            }

            // Are the responses in the cache?

            var cacheKey = UrnId.CreateWithParts("dashboardasset", request.Guid);
            // The error and access keys include the caller's uid, so one user's failure or grant
            // never answers for another, while the response key above is shared by every user of
            // the dashboard.
            var cacheErrorKey = UrnId.CreateWithParts("dashboardasset-error", Request.Items["uid"].ToString(), request.Guid);
            var cacheAccessKey = UrnId.CreateWithParts("dashboardasset-access", Request.Items["uid"].ToString(), request.Guid);

            AssetResponse response = null;

            // Was there an error authenticating the user for the dashboard?

            var cachederrors = _cache.Get<object>(cacheErrorKey);
            // A recently cached failure for this user is returned as is, without calling the asset
            // store again.
            if (cachederrors != null)
            {
                return cachederrors;
            }

            // Should we attempt to load from cache?

            var hasaccess = _cache.Get<bool>(cacheAccessKey);
            // The shared response is reused only after this user has been granted it once; a
            // missing access entry reads as false and forces a fresh load.
            if (hasaccess)
            {
                response = _cache.Get<AssetResponse>(cacheKey);
            }

            // Do we still need the response object?

            if (response == null)
            {
                // Load it

                var data = _assets.LoadForDashboard(Request.Items["uid"].ToString(), request.Guid);

                object outsideerror = null;

                // Any result that is not an asset sequence, such as an error text, becomes a
                // generic error response.
                if (!(data is IEnumerable<AssetDto>))
                {
                    outsideerror = new AssetResponse { Error = new Error { Message = "A problem occurred." } } ;
                }

                // Did we hit an error loading?

                if (outsideerror != null)
                {
                    // Add keeps an entry that is already present, and the 60 second expiry lets
                    // the user retry soon.
                    _cache.Add(cacheErrorKey, outsideerror, TimeSpan.FromSeconds(60)); // Short cache timeout

                    return outsideerror;
                }

                // Make the response list

                response = new AssetResponse { Items = new List<AssetItem>() };
                // Each asset yields one item per info entry: asset id 7 with infos thumb and full
                // gives two items, one with location /api2/asset/item?&id=7&key=thumb and one
                // ending in key=full.
                foreach (var asset in data as IEnumerable<AssetDto>)
                {
                    foreach (var i in asset.Infos)
                    {
                        (response.Items as List<AssetItem>).Add(new AssetItem
                        {
                            AssetType = asset.AssetType,
                            Name = asset.Name,
                            Key = i.Name,
                            Location = string.Format("/api2/asset/item?&id={0}&key={1}", asset.Id, i.Name)
                        });
                    }
                }

                // Save response

                _cache.Set(cacheKey, response, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
                // The grant uses the same timeout as the response, so both expire together.
                _cache.Set(cacheAccessKey, true, TimeSpan.FromSeconds(ApiApplication.CacheTimeout)); // Respond to request for dashboard

                // Record dashboard -> cache relationship

                // Adding the response key to the dashboard's list lets a dashboard change remove
                // this response.
                v3.Services.CacheAwareService.CacheRelateToDashboard(request.Guid, cacheKey, _cache);
            }

            // Both the cached path and the fresh path end here, serialised for the client's
            // requested format and compression.
            return this.RequestContext.ToOptimizedResult(response);
        }
    }
}
