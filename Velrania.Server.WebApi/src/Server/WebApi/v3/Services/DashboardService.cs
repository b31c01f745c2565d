/*
 * Loads, deletes, and creates or updates dashboards, keeping each dashboard's uploaded assets and
 * related cache entries in step. A dashboard is named by Guid, or by hub, group and name.
 * ResolveGuid turns that Guid into the stored id, and a null id means no dashboard is stored yet.
 * Post reads its JSON from a form field, saves the dashboard, replaces its assets with uploaded
 * files named type:name:key, may ask for a thumbnail, and clears related cache items.
 * PrepareResponse maps to the v3 DTO and adds permissions and follow-up URIs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Velrania.Server.Core;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models.Dto.v3;
using Newtonsoft.Json;
using ServiceStack.CacheAccess;
using ServiceStack.Common.Web;
using ServiceStack.ServiceHost;
using Dashboard = Velrania.Server.Core.Dashboard;
using AssetDto = Velrania.Server.Core.Dto.AssetDto;
using DashboardDto = Velrania.Server.Core.Dto.DashboardDto;
using Velrania.Server.WebApi.Extensions;

namespace Velrania.Server.WebApi.v3.Services
{
	[TokenRequestFilter]
	public class DashboardService : CacheAwareService
	{
		private IDashboardService _dashboards;
		private IAuthorizationService _auth;
		private IAssetService _assets;
		private IMappingEngine _mapper;

		public DashboardService(IDashboardService dashboards, IAuthorizationService auth, IAssetService assets, IMappingEngine mapper, ICacheClient cache) : base(cache)
		{
			_dashboards = dashboards;
			_auth = auth;
			_assets = assets;
			_mapper = mapper;
		}

		public object Get(DashboardRequest request)
		{
			var guid = request.Guid;

			// The path lookup runs only when Guid is empty and all three path parts are given;
			// otherwise an empty Guid ends in "Could not find dashboard".
			if (string.IsNullOrEmpty(guid) && !string.IsNullOrEmpty(request.Name) && !string.IsNullOrEmpty(request.Group) && !string.IsNullOrEmpty(request.Hub))
			{
				guid = _dashboards.ResolveGuidFromPath(UserId, request.Hub, request.Group, request.Name);
			}

			string error = null;

			if (!string.IsNullOrEmpty(guid))
			{
				var id = _dashboards.ResolveGuid(UserId, guid);

				if (!string.IsNullOrEmpty(id))
				{
					var result = _dashboards.Load(UserId, id);

					// Load returns either a DashboardDto or a string message, so any result that
					// is not a string is mapped as the dashboard.
					if (!(result is string))
					{
						var dashboard = _mapper.Map<DashboardDto, Dashboard>(result as DashboardDto);
						dashboard.Id = id;
						// Passing true asks the authorization service for Configure and Delete
						// rights.
						return PrepareResponse(dashboard, true);
					}

					error = result as string;
				}
				else
				{
					error = "Could not load dashboard";
				}
			}
			else
			{
				error = "Could not find dashboard";
			}

			return new DashboardResponse { Error = new Error { Message = error } };
		}

		public object Delete(DashboardRequest request)
		{
			var guid = request.Guid;

			if (string.IsNullOrEmpty(guid))
			{
				// Unlike Get, the path lookup runs whenever Guid is empty, without checking that
				// the path parts are present.
				guid = _dashboards.ResolveGuidFromPath(UserId, request.Hub, request.Group, request.Name);
			}

			string error = null;

			if (!string.IsNullOrEmpty(guid))
			{
				var id = _dashboards.ResolveGuid(UserId, guid);

				if (!string.IsNullOrEmpty(id))
				{
					var result = _dashboards.Delete(UserId, id);

					// A null result means the delete worked. Assets and cache entries are then
					// removed by the Guid, not by the resolved id.
					if (result == null)
					{
						_assets.DeleteForDashboard(UserId, guid);
						RemoveDashboardRelatedItemsFromCache(guid);

						return new DashboardResponse { Error = null };
					}

					error = result;
				}
				else
				{
					error = "Could not load dashboard";
				}
			}
			else
			{
				error = "Could not find dashboard";
			}

			return new DashboardResponse { Error = new Error { Message = error } };
		}



		public object Post(DashboardRequest request)
		{
			// Model binding on the request fails when the attachment contains a dto named dto. 
			var dashboardrequest = JsonConvert.DeserializeObject<DashboardRequest>(Request.FormData["dto"]);
			var dashboard = _mapper.Map<DashboardRequest, DashboardDto>(dashboardrequest);

			// The flag is cleared on the DTO before it is saved. The value read here drives the
			// thumbnail step, which runs only after the save and the asset upload.
			var generatethumbnail = dashboard.ThumbnailRequested;
			dashboard.ThumbnailRequested = false;

			// Is it new or an update
			string id;
			object result;
			
			// A null id means no stored dashboard has this Guid, so Create is used; otherwise
			// Update runs on the resolved id.
			if ((id = _dashboards.ResolveGuid(UserId, dashboard.Guid)) == null)
			{
				result = _dashboards.Create(UserId, dashboard.DashboardGroupId, dashboard);
			}
			else
			{
				result = _dashboards.Update(UserId, id, dashboard);
			}

			var success = (result is Dashboard);

			if (!success)
			{
				return new ErrorResponse { Error = new Error { Message = "Error creating or updating dashboard", Data = result as string } };
			}

			// On update, all existing assets are deleted before the uploads are stored, so an
			// update with no files leaves the dashboard with no assets.
			if (id != null)
			{
				_assets.DeleteForDashboard(UserId, dashboard.Guid);
			}

			if (RequestContext.Files.Length > 0)
			{
                // Each file name is split on ':' into type, name and key, and names with fewer
                // than three parts are skipped. E.g. "image:logo:png" and "image:logo:svg" form
                // one "image" asset named "logo" with items "png" and "svg".
                var items =
                    from x in RequestContext.Files
                    let assetitemPath = (x.FileName ?? string.Empty).Split(':')
                    where assetitemPath.Length >= 3
                    select new { Tokens = assetitemPath, File = x };

                var groups =
                    from item in items
                    group item by new { AssetType = item.Tokens[0], Name = item.Tokens[1] };

				foreach (var group in groups)
				{
					var asset = new AssetDto
					{
						AssetType = group.Key.AssetType,
						ContainerId = (result as Dashboard).Id,
						HubId = (result as Dashboard).HubId,
						Name = group.Key.Name,
					};

					// One asset record is made per (type, name) pair and owned by the saved
					// dashboard and its hub; each file's stream is then stored under its key.
					var assetdto = _assets.Create(UserId, asset) as AssetDto;

					foreach (var item in group)
					{
						_assets.PutAssetItem(UserId, assetdto.Id, item.Tokens[2], item.File.InputStream);
					}
				}
			}

			if (generatethumbnail)
			{
				var d = result as Dashboard;
				_dashboards.GenerateThumbnail(UserId, d.Id, d.HubId);
			}

			// Passing id != null makes an update ask the authorization service for Configure and
			// Delete rights, while a new dashboard gets both rights granted.
			var response = PrepareResponse(result as Dashboard, id != null);
            // Runs after PrepareResponse because the cache is cleared by the mapped dashboard's
            // Id.
            RemoveDashboardRelatedItemsFromCache(response.Dashboard.Id);

            return RequestContext.ToOptimizedResult(response);
		}



		private DashboardResponse PrepareResponse(Dashboard coredashboard, bool isupdate)
		{
			var dashboard = _mapper.Map<Dashboard, Velrania.Shared.Models.Dto.v3.Dashboard>(coredashboard);

            List<Permission> permissions;

            if (isupdate)
            {
                // CheckAccess returns key/value pairs, and each becomes a Permission with the key
                // and its allowed flag.
                var p = _auth.CheckAccess(coredashboard.Id, UserId, new Enum[] { Dashboard.Operation.UpdateDashboard, Dashboard.Operation.DeleteDashboard });
	            permissions = p.Select(p1 => new Permission {Key = p1.Key, Allowed = p1.Value}).ToList();
            }
            else
            {
                permissions = new List<Permission> 
                { 
                    new Permission { Allowed = true, Key = "UpdateDashboard" }, 
                    new Permission { Allowed = true, Key = "DeleteDashboard" }
                };
            }

			var route = Request.GetRouteRoot();

			dashboard.Permissions = permissions;
			// Every URI hangs off the route root and the dashboard Id. ThumbnailUri ends with an
			// empty size value for the caller to complete.
			dashboard.DataSourcesUri = string.Format("{0}/dashboard/datasources?guid={1}", route, dashboard.Id);
			dashboard.DefinitionUri = string.Format("{0}/dashboard/definition?guid={1}", route, dashboard.Id);
			dashboard.ThumbnailUri = string.Format("{0}/dashboard/thumbnail?guid={1}&size=", route, dashboard.Id);
			dashboard.AssetsUri = string.Format("{0}/dashboard/assets?guid={1}", route, dashboard.Id);

			return new DashboardResponse { Dashboard = dashboard };
		}
	}
}
