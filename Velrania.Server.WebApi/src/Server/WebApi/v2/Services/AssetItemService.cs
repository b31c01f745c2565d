/*
 * Serves the raw bytes of one file, named by Key, inside an asset, named by Id, with the content
 * type taken from the file extension. Three cache entries work together: a per-user error entry
 * short-circuits repeated failures, a per-user access flag records that this user's load
 * succeeded, and a shared entry keyed only by asset and key holds the bytes. Cached bytes are read
 * only when the caller's own flag is set, so each user goes through the store at least once per
 * timeout period.
 */
using System;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.Core.Interfaces;
using Velrania.Shared.Models;
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;

namespace Velrania.Server.WebApi.v2.Services
{
	[TokenRequestFilter]
	public class AssetItemService : Service
	{
		readonly IAssetService _assets;
		readonly ICacheClient _cache;

		public AssetItemService(IAssetService assets, ICacheClient cache)
		{
			_assets = assets;
			_cache = cache;
		}

		public object Get(Shared.Models.Dto.v2.AssetItemRequest request)
		{
			#region http  response

			// Id and Key are both required; the missing one is named in Data with code 1100.
			if (request.Id == null) { return new Shared.Models.Dto.v2.AssetItemResponse() { Error = new Shared.Models.Dto.v2.Error() { Code = ErrorCodes.RequiredArgumentMissing, Data = "Id" } }; }
			if (request.Key == null) { return new Shared.Models.Dto.v2.AssetItemResponse() { Error = new Shared.Models.Dto.v2.Error() { Code = ErrorCodes.RequiredArgumentMissing, Data = "Key" } }; }

			// The byte URN omits the uid so all users share one copy, while the error and access
			// URNs include it.
			var urn = ServiceStack.Common.UrnId.CreateWithParts("assetitem", request.Id, request.Key);
			var urmissing = ServiceStack.Common.UrnId.CreateWithParts("assetitem-error", Request.Items["uid"].ToString(), request.Id, request.Key);
			var uraccess = ServiceStack.Common.UrnId.CreateWithParts("assetitem-access", Request.Items["uid"].ToString(), request.Id, request.Key);

			byte[] result = null;

			// A cached failure, either an error response or a 404, is returned unchanged until it
			// expires.
			var test404 = _cache.Get<object>(urmissing);

			if (test404 != null) { return test404; }

			// Get<bool> yields false when the flag is absent, which sends the request on to the
			// store.
			var bcanaccess = _cache.Get<bool>(uraccess);

			if (bcanaccess)
			{
				result = _cache.Get<byte[]>(urn);
			}

			#endregion

			// Also reached when the flag is set but the bytes have expired or been evicted.
			if (result == null)
			{
				var asset = _assets.GetAssetItem(Request.Items["uid"].ToString(), request.Id, request.Key);

				// A string result means the load was refused or failed; the generic error response
				// is cached for this user.
				if (asset is string)
				{
					var httpresult = new Shared.Models.Dto.v2.AssetItemResponse() { Error = new Shared.Models.Dto.v2.Error() {Message = "A problem occured."} };

					_cache.Set(urmissing, httpresult, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));

					return httpresult;
				}

				// Null means not found; the 404 is cached for this user too.
				if (asset == null)
				{
                    var httpError = new HttpError(404, default(string));

                    _cache.Set(urmissing, httpError, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));

                    return httpError;
				}

				// Otherwise the result is a stream factory; it is invoked once and read fully into
				// a byte array before caching.
				using (var stream = (asset as Func<System.IO.Stream>)())
				{
					result = stream.ToBytes();
				}

				_cache.Set(urn, result, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
				_cache.Set(uraccess, true, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
			}

			// Content type comes from the key's extension, case-insensitively: "Logo.PNG" gives
			// image/png, ".jpg" image/jpeg, ".css" text/css, and anything else
			// application/octet-stream.
			return new HttpResult(result, request.Key.ToLowerInvariant().EndsWith(".png") ? "image/png" : request.Key.ToLowerInvariant().EndsWith(".jpg") ? "image/jpeg" : request.Key.ToLowerInvariant().EndsWith(".css") ? "text/css" : "application/octet-stream");
		}
	}
}
