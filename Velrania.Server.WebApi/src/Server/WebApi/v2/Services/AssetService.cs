/*
 * Returns the file list of one asset, each entry linking to the asset item endpoint that serves
 * its bytes. Failures are cached under a key built from the cache context, caller, hub and asset
 * id, so repeated bad requests skip the store until the timeout. Successful listings are not
 * cached here.
 */
using System;
using System.Linq;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Caching;
using Velrania.Server.Core.Interfaces;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v2;
using ServiceStack.CacheAccess;
using ServiceStack.ServiceInterface;

namespace Velrania.Server.WebApi.v2.Services
{
	[TokenRequestFilter]
	public class AssetService : Service
	{
		readonly IAssetService _assets;
		readonly ICacheClient _cache;

		public AssetService(IAssetService assets, ICacheClient cache)
		{
			_assets = assets;
			_cache = cache;
		}

		public object Get(AssetRequest request)
		{
			#region http response

			// Id is required; Hub is optional.
			if (request.Id == null) { return new AssetResponse(){ Error = new Error() { Code = ErrorCodes.RequiredArgumentMissing, Data = "Id" } }; }

			// When Hub is given, "x" and "hub/x" both become "hub/x"; otherwise it stays null.
			var hub = request.Hub == null ? null :
				request.Hub.StartsWith("hub/") ? request.Hub : "hub/" + request.Hub;

			string urassetnotfound;

			#region get asset

			urassetnotfound = CacheContextUtil.GetUrnId("v2", CacheUrns.AssetNotFound, Request.Items["uid"], hub, request.Id);

			var test404 = _cache.Get<object>(urassetnotfound);

			// A cached error response is returned unchanged until it expires.
			if (test404 != null) { return test404; }

			var asset = _assets.Load(Request.Items["uid"].ToString(), hub, request.Id);

			// Anything other than an AssetDto is a failure: a string result goes into Data, and
			// any other type leaves Data null.
			if (!(asset is AssetDto))
			{
				var errorResponse = new AssetResponse() { Error = new Error() { Message = "A problem occurred.", Data = asset as String } };

				_cache.Set(urassetnotfound, errorResponse, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));

				return errorResponse;
			}

			// Each stored info becomes an item whose Location carries the asset id and file name,
			// but not the hub.
			return new AssetResponse()
			{
				Items = (asset as AssetDto).Infos.Select(x => new AssetItem()
				{
                    AssetType = (asset as AssetDto).AssetType,
					Name = (asset as AssetDto).Name,
					Key = x.Name,
					Location = String.Format("/api2/asset/item?&id={0}&key={1}", (asset as AssetDto).Id, Uri.EscapeDataString(x.Name))
				})
			};

			#endregion

			#endregion
		}
	}
}
