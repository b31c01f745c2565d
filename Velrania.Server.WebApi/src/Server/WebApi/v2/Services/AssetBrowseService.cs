/*
 * Lists the children of a hub asset folder for one asset type. The core Browse call returns either
 * an error string or an array of "id:name" strings. Each string becomes a browse item whose
 * Location points at the asset endpoint for ids starting "asset/" and back at this browse
 * endpoint, with the id as parent, for everything else. Clients walk the tree by following those
 * links.
 */
using System;
using System.Linq;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.Core.Interfaces;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v2;
using ServiceStack.Common;
using ServiceStack.ServiceInterface;
namespace Velrania.Server.WebApi.v2.Services
{
	[TokenRequestFilter]
	public class AssetBrowseService : Service
	{
		readonly IAssetService _assets;

		public AssetBrowseService(IAssetService assets)
		{
			_assets = assets;
		}

		public object Get(AssetBrowseRequest request)
		{
			// A missing Hub or AssetType returns code 1100 with the argument's name in Data.
			if (request.Hub == null) { return new AssetBrowseResponse(){ Error = new Error() { Code = ErrorCodes.RequiredArgumentMissing, Data = "Hub" } }; }
			if (request.AssetType == null) { return new AssetBrowseResponse() { Error = new Error() { Code = ErrorCodes.RequiredArgumentMissing, Data = "AssetType" } }; }

			// Hub ids are normalised: "sales" and "hub/sales" both become "hub/sales".
			string hub = request.Hub.StartsWith("hub/") ? request.Hub : "hub/" + request.Hub;

			var uid = Request.Items["uid"].ToString();

			var result = _assets.Browse(uid, request.AssetType, hub, request.Parent);

			// Any string result is collapsed into a generic message with no code, so the core's
			// text is not passed on.
			if (result is string)
			{
				return new AssetBrowseResponse() { Error = new Error() { Message = "An error occured." } };
			}

			// The projection is lazy and runs only when Items is enumerated.
			var items = (result as string[]).Select(x => 
			{
				// Only the first colon splits id from name, so a name may contain colons, and
				// an entry with no colon throws on parts[1].
				var parts = x.Split(new[] { ':' }, 2);

				return new AssetBrowseItem()
				{
					Id = parts[0],
					Location = parts[0].StartsWith("asset/") ? String.Format("/api2/asset?hub={0}&id={1}", hub, parts[0]) : String.Format("/api2/asset/browse?&hub={0}&parent={1}&assettype={2}", hub, parts[0], request.AssetType),
					Name = parts[1],
					Object = parts[0].StartsWith("assetcontainer/") ? "container" : "asset",
					Type = request.AssetType
				};
			});

			return new AssetBrowseResponse() { Items = items };
		}
	}
}
