/*
 * Returns the uploaded asset files of one dashboard, each with a download link. Checks run in
 * order: required Guid, then cached error, then access. The access result is cached per user under
 * CacheAccessKey. The asset list is cached under a key without the user, so everyone who passes
 * the access check shares one entry. That entry is related to the dashboard so that clearing the
 * dashboard also clears it.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.WebApi.Extensions;
using Velrania.Shared.Models.Dto.v3;
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.ServiceHost;

namespace Velrania.Server.WebApi.v3.Services
{
	[TokenRequestFilter]
	public class DashboardAssetService : CacheAwareService
	{
		private readonly IAssetService _assets;

		public DashboardAssetService(IAssetService assets, ICacheClient cache) : base(cache)
		{
			_assets = assets;
		}

		public object Get(DashboardAssetsRequest request)
		{
            CacheKey = UrnId.CreateWithParts("dashboardasset", request.Guid, "v3");
			CacheErrorKey = UrnId.CreateWithParts("dashboardasset-error", UserId, request.Guid, "v3");
			CacheAccessKey = UrnId.CreateWithParts("dashboardasset-access", UserId, request.Guid, "v3");

			// The || short-circuits, so the access service is called only when the Guid is present
			// and no error is cached.
			if (RequiredArgsMissing(() => request.Guid) || HasCachedError() || CannotAccess(() => _assets.CheckAccessForDashboard(UserId, request.Guid)))
			{
				return Error;
			}

			if (CacheHit<AssetResponse>())
				return RequestContext.ToOptimizedResult(Cached);

			// LoadForDashboard may return something other than an AssetDto sequence; that case
			// falls through to the cached "Cannot get assets" error.
			var assets = _assets.LoadForDashboard(UserId, request.Guid);

			if (assets is IEnumerable<AssetDto>)
			{
				var response = new AssetResponse { Items = new List<AssetItem>() };
				var root = Request.GetRouteRoot();

				foreach (var asset in assets as IEnumerable<AssetDto>)
				{
					// Each info entry of an asset becomes one item, e.g. an asset with two infos
					// gives two items that share AssetType and Name but differ in Key, Hash and
					// the key in the URL-encoded download link.
					foreach (var ai in asset.Infos)
					{
						((List<AssetItem>)response.Items).Add(
							new AssetItem
							{
								AssetType = asset.AssetType,
								Name = asset.Name,
								Key = ai.Name,
								Hash = ai.Hash,
								Location = string.Format("{0}/asset/item?id={1}&key={2}", root, HttpUtility.UrlEncode(asset.Id), HttpUtility.UrlEncode(ai.Name))
							});
					}
				}

				CacheSet(response);
				CacheRelateToDashboard(request.Guid);

				return RequestContext.ToOptimizedResult(response);
			}

			return CreateCachedError(new Error { Message = "Cannot get assets" });
		}
	}
}
