/*
 * Manages assets, asset containers and the binary items stored as attachments on assets in a
 * RavenDB document store, with each operation gated through IAuthorizationService. Most methods
 * follow the same path: start a timer, check permission on the instance, hub or dashboard the item
 * belongs to, read or change documents in a session, log elapsed time, and return null or a result
 * on success or a message string on denial. Methods with a try block turn exceptions into the
 * logged error string. Items live in attachments keyed asset id, colon, item key, which is why
 * names may not contain a colon. Creates and moves save the entity first, then link it to its
 * parent document with cascading-child calls and save again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Velrania.Server.Core.Assets;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using NLog;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Linq;
using Raven.Abstractions.Extensions;

namespace Velrania.Server.Core.Services
{
	public class AssetService : IAssetService
	{
		private readonly static Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Shared by every method; each method opens its own short-lived session from it rather
		/// than holding one across calls.
		/// </summary>
		private readonly IDocumentStore _store;
		private readonly IAuthorizationService _auth;
		private readonly IDashboardService _dashboards;
		private readonly IMappingEngine _mapper;

		public AssetService(
			IDocumentStore store, IAuthorizationService auth, IDashboardService dashboards, IMappingEngine mapper)
		{
			_store = store;
			_auth = auth;
			_dashboards = dashboards;
			_mapper = mapper;
		}

		/// <summary>
		/// Returns the child entries of one node of the AssetHierarchy index as an array, a denial
		/// string, or null when a named container has no index entry and no document either.
		/// </summary>
		public object Browse(string execid, string assettype, string hubid, string containerid, bool wait = false)
		{
			var sw = Stopwatch.StartNew();
			
			// A null hubid means instance-level assets, so instance access is required instead of
			// hub access.
			if (hubid == null)
			{
				if (!_auth.IsAllowed(execid, Instance.Operation.AccessInstance, SettingsUtil.INSTANCE_ID))
				{
					return "Permission denied.";
				}
			}
			else
			{
				if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
				{
					return "Permission denied.";
				}
			}

			AssetHierarchy.Result browser;

			using (var session = _store.OpenSession())
			{
				var query = session.Query<AssetHierarchy.Result, AssetHierarchy>();
				if (wait) query = query.Customize(x => x.WaitForNonStaleResults());
				// All three keys must match exactly, so a null hubid or containerid only matches
				// index entries whose value is also null; SingleOrDefault expects at most one
				// entry per combination.
				browser = query.Where(x => 
					x.HubId == hubid && 
					x.Node == containerid && 
					x.AssetType == assettype)
				.SingleOrDefault();	
			}

			if (browser == null)
			{
				// This directory doesn't exist.

				if (containerid == null)
				{
					// Root level for a hub would be empty - so create an empty item  to return instead of null.
					browser = new AssetHierarchy.Result
					{
						HubId = hubid,
						Node = null,
						Children = new string[0],
						AssetType = assettype
					};
				}
				else
				{
					// Its not a root level - so return an empty item if the container document exists, else null.
					using (var session = _store.OpenSession())
					{
						// The index has no entry for a container with no children yet, so the raw
						// document is fetched to tell an empty container from a missing one.
						var doc = session.Advanced.DocumentStore.DatabaseCommands.Get(containerid);
						if (doc != null)
						{
							browser = new AssetHierarchy.Result
							{
								HubId = hubid,
								Node = containerid,
								Children = new string[0],
								AssetType = assettype
							};
						}
						else
						{
							_logger.Elapsed("Browse", sw);
							return null;
						}
					}
				}
			}

			_logger.Elapsed("Browse", sw);

			// Return collection of children - empty if any.
			return browser.Children.ToArray();
		}

		/// <summary>
		/// Stores one item of an asset as an attachment and refreshes the asset's item list, size
		/// and modified time; returns null on success or a message string.
		/// </summary>
		public string PutAssetItem(string execid, string assetid, string itemkey, Stream data)
		{
			var sw = Stopwatch.StartNew();

			try
			{

				_logger.Debug("Putting asset item {0}.", itemkey);

				// Reconnect the attachment refs on the document.
				using (var session = _store.OpenSession())
				{
					var asset = session.Load<Asset>(assetid);

					if (asset == null)
					{
						return "Cannot find asset.";
					}

					// Dashboard assets are allowed when the caller may update the dashboard, or
					// when the caller is both a hub Publisher and may access the dashboard;
					// failing both denies.
					if (asset.ContainerId != null && asset.ContainerId.StartsWith("dashboard/"))
					{
						if(
							(
							!_auth.IsAllowed(execid, Dashboard.Operation.UpdateDashboard, asset.ContainerId) 
							&& 
							(
							!_auth.IsInRole<Hub>(execid, Hub.Role.Publisher, asset.HubId) || 
							!_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, asset.ContainerId))))
						{
							return "Permission denied.";
						}
					}
					else if (asset.ContainerId == null && asset.HubId == null)
					{
						if (!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID))
						{
							return "Permission denied.";
						}
					}
					else
					{
						if (!_auth.IsAllowed(execid, Hub.Operation.CrudDashboardGroup, asset.HubId))
						{
							return "Permission denied.";
						}
					}

					// Store item outside the document.
					_store.DatabaseCommands.PutAttachment(
						assetid + ":" + itemkey,
						null,
						data,
						new Raven.Json.Linq.RavenJObject()
						);

					// Reconnect asset items.
					asset.Infos = asset.Infos.Where(x => x.Name != itemkey).ToList();

					// Rewind and add the item with its hash.
					data.Seek(0, SeekOrigin.Begin);
					asset.Infos.Add(new AssetInfo
						{
							Name = itemkey,
							Hash = CryptoUtil.GetMd5(data)
						});

					// Set size.
					asset.Size = _store.DatabaseCommands.GetAttachmentHeadersStartingWith(assetid + ":", 0, int.MaxValue).Sum(x => x.Size);

					// Set modified.
					asset.Modified = DateTime.UtcNow;

					// The asset's changed fields are saved before the attachment reference is
					// added and saved in a second round.
					session.SaveChanges();

					// (Re)-Add as referenced attachment as this is the HOST document.
					session.Advanced.AddCascadingChildAttachments(asset, assetid + ":" + itemkey);
					session.SaveChanges();
				}

				_logger.Info("Put asset item {0}.", itemkey);
				_logger.Elapsed("PutAssetItem", sw);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}

			return null;
		}


		/// <summary>
		/// Deletes one asset after checking that it belongs to the given hub; returns null on
		/// success or a message string.
		/// </summary>
		public string Delete(string execid, string hubid, string assetid)
		{
			var sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Deleting {0}.", assetid);

				if (hubid == null)
				{
					// Instance-level deletes are allowed only for the executor id "user/1"; no
					// authorization service call is made for them.
					if (execid != "user/1") return "Permission denied.";
				}
				else
				{			
					if (!_auth.IsAllowed(execid, Hub.Operation.CrudDashboardGroup, hubid)) return "Permission denied.";
				}

				using (var session = _store.OpenSession())
				{
					var asset = session.Load<Asset>(assetid);
					if (asset == null) return "Cannot find asset.";
					// The hub match stops a caller with rights on one hub from deleting another
					// hub's asset; with a null hubid only instance-level assets pass.
					if (asset.HubId != hubid) return "Permission denied.";

					session.Delete(asset);
					session.SaveChanges();
				}

				_logger.Info("Deleted {0}.", assetid);
				_logger.Elapsed("Delete", sw);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}

			return null;
		}

		/// <summary>
		/// Deletes every asset whose secure-item tag ends with the resolved dashboard id, after the
		/// same update-or-publisher check used for dashboard assets elsewhere.
		/// </summary>
		public string DeleteForDashboard(string execid, string dashboardguid)
		{
			var sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Deleting assets for {0}.", dashboardguid);

				var id = _dashboards.ResolveGuid(execid, dashboardguid);

				// Access Check
				if (!_auth.IsAllowed(execid, Dashboard.Operation.UpdateDashboard, id))
				{
					// Load dashboard - does user have overriden permission.
					var dashboard = _dashboards.Load(execid, id);

					// If publish and cannot access dashboard permission denied.
					if (!_auth.IsInRole<Hub>(execid, Hub.Role.Publisher, (dashboard as DashboardDto).HubId) || !_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, id))
					{
						return "Permission denied.";
					}
				}

				// Delete all child assets (for attachments and delete).
				using (var session = _store.OpenSession())
				{
					// No take is passed, so at most Const.DEFAULT_QUERY_SIZE matching items are
					// returned and deleted per call.
					var items = _auth.GetSecureItems(
						(string)null, 
						"Assets", 
						x => 
							x.Tag.EndsWith(id));

					var ids = items.Select(x => x.EntityId).ToArray();

					// The load and save are skipped when nothing matched.
					if(ids.Count() > 0)
					{
						var results = session.Load<Asset>(ids);
						foreach (var asset in results)
						{
							session.Delete(asset);
						}
						session.SaveChanges();
					}
				}

				_logger.Info("Deleted assets for dashboard {0}.", dashboardguid);
				_logger.Elapsed("DeleteForDashboard", sw);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}

			return null;
		}

		/// <summary>
		/// Deletes an asset container if the caller may edit dashboard groups in the hub and the
		/// container belongs to that hub.
		/// </summary>
		public string DeleteContainer(string execid, string hubid, string assetcontainerid)
		{
			var sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Deleting {0}.", assetcontainerid);

				/* Access Check  - Cheap So Always Eager Load */
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDashboardGroup, hubid)) return "Permission denied.";

				using (var session = _store.OpenSession())
				{
					var container = session.Load<AssetContainer>(assetcontainerid);
					if (container != null && container.HubId != hubid) return "Permission denied.";
					session.Delete(container);
					session.SaveChanges();
				}

				_logger.Info("Deleted {0}.", assetcontainerid);
				_logger.Elapsed("DeleteContainer", sw);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}

			return null;
		}

		/// <summary>
		/// Moves an asset to another container or to the hub root within the same hub, re-linking
		/// its cascading-child reference from the old parent to the new one.
		/// </summary>
		public string Move(string execid, string assetid, string hubid, string targetcontainerid)
		{
			var sw = Stopwatch.StartNew();
			try
			{
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDashboardGroup, hubid)) return "Permission denied.";

				using (var session = _store.OpenSession())
				{
					var asset = session.Load<Asset>(assetid);

					if (asset == null) return "Cannot find asset.";
					if (asset.HubId != hubid) return "Permission denied.";

					// Load old parent.
					object oldparent = null;
					// Only asset-container ids and null resolve to a parent; any other container
					// id, such as a dashboard id, leaves oldparent null.
					if (asset.ContainerId != null && asset.ContainerId.StartsWith("assetcontainer/"))
					{
						oldparent = session.Load<AssetContainer>(asset.ContainerId);
					}
					else if (asset.ContainerId == null)
					{
						oldparent = session.Load<Hub>(hubid);
					}

					// Load new parent.
					object newparent = null;
					// The target is resolved the same way: an asset-container id loads that
					// container, null loads the hub, anything else leaves newparent null.
					if (targetcontainerid != null && targetcontainerid.StartsWith("assetcontainer/"))
					{
						newparent = session.Load<AssetContainer>(targetcontainerid);
					}
					else if (targetcontainerid == null)
					{
						newparent = session.Load<Hub>(hubid);
					}
					
					// Do move.
					asset.ContainerId = targetcontainerid;
					// Constraints are refreshed after the ContainerId change and saved before the
					// parent links are rewritten in a second save.
					asset.UpdateConstraints();

					session.SaveChanges();
					
					// Remvoe childs from origin parent.
					session.Advanced.RemoveCascadingChildDocuments(oldparent, assetid);

					// Re-cascade childs for new parent.
					session.Advanced.AddCascadingChildDocuments(newparent, assetid);

					session.SaveChanges();

					_logger.Elapsed("Move", sw);
					_logger.Info("Moved {0} to {1}-{2}.", assetid, hubid, targetcontainerid);
				}
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}

			return null;
		}

		/// <summary>
		/// Same steps as Move, applied to an asset container, so nested containers are re-linked
		/// from their old parent to the new one.
		/// </summary>
		public string MoveContainer(string execid, string containerid, string hubid, string targetcontainerid)
		{
			var sw = Stopwatch.StartNew();
			try
			{
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDashboardGroup, hubid)) return "Permission denied.";

				using (var session = _store.OpenSession())
				{
					var container = session.Load<AssetContainer>(containerid);
					if (container != null && container.HubId != hubid) return "Permission denied.";

					// Load old parent.
					object oldparent = null;
					if (container.ContainerId != null && container.ContainerId.StartsWith("assetcontainer/"))
					{
						oldparent = session.Load<AssetContainer>(container.ContainerId);
					}
					else if (container.ContainerId == null)
					{
						oldparent = session.Load<Hub>(hubid);
					}

					// Load new parent.
					object newparent = null;
					if (targetcontainerid != null && targetcontainerid.StartsWith("assetcontainer/"))
					{
						newparent = session.Load<AssetContainer>(targetcontainerid);
					}
					else if (targetcontainerid == null)
					{
						newparent = session.Load<Hub>(hubid);
					}

					// Do move.
					container.ContainerId = targetcontainerid;
					container.UpdateConstraints();

					session.SaveChanges();

					// Remvoe childs from origin parent.
					session.Advanced.RemoveCascadingChildDocuments(oldparent, containerid);

					// Re-cascade childs for new parent.
					session.Advanced.AddCascadingChildDocuments(newparent, containerid);

					session.SaveChanges();

					_logger.Elapsed("Move", sw);
					_logger.Info("Moved {0} to {1}-{2}.", containerid, hubid, targetcontainerid);
				}
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}

			return null;
		}

		/// <summary>
		/// Only the container name is taken from the update; a missing container and one from
		/// another hub both give a denial string.
		/// </summary>
		public string UpdateContainer(string execid, string hubid, AssetContainerDto update)
		{
			try
			{
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDashboardGroup, hubid)) return "Permission denied.";

				using (var session = _store.OpenSession())
				{
					var container = session.Load<AssetContainer>(update.Id);
					if (container == null || container.HubId != hubid) return "Permission denied.";
					container.Name = update.Name;
					container.UpdateConstraints();
					session.SaveChanges();
				}
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}

			return null;
		}

		/// <summary>
		/// Creates an asset under a dashboard, an asset container, a hub root or the instance, and
		/// returns the stored asset as a DTO or a message string.
		/// </summary>
		public object Create(string execid, AssetDto asset)
		{
			var sw = Stopwatch.StartNew();

			try
			{
				_logger.Debug("Creating asset {0}.", asset.Name);

				// Check access
				if (asset.ContainerId != null && asset.ContainerId.StartsWith("dashboard/"))
				{
					// Same three-way access rule as PutAssetItem, here using the hub and container
					// given in the DTO.
					if(
						(
						!_auth.IsAllowed(execid, Dashboard.Operation.UpdateDashboard, asset.ContainerId) 
						&& 
						(
						!_auth.IsInRole<Hub>(execid, Hub.Role.Publisher, asset.HubId) || 
						!_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, asset.ContainerId)))
						)
					{
						return "Permission denied.";
					}
				}
				else if (asset.ContainerId == null && asset.HubId == null)
				{
					if (!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID))
					{
						return "Permission denied.";
					}
				}
				else
				{
					if (!_auth.IsAllowed(execid, Hub.Operation.CrudDashboardGroup, asset.HubId))
					{
						return "Permission denied.";
					}
				}

				if (string.IsNullOrWhiteSpace(asset.Name))
				{
					return "Asset name cannot be null.";
				}

				if (asset.Name.Contains(":")) // Used to identify attachment / document.
				{
					return "Invalid character in Name.";
				}

				var entity = _mapper.Map<AssetDto, Asset>(asset);

				using (var session = _store.OpenSession())
				{
					// Load parent.
					object parent = null;
					// The parent is picked by ContainerId prefix; a container id with another
					// prefix leaves parent null.
					if (asset.ContainerId != null && asset.ContainerId.StartsWith("dashboard/"))
					{
						parent = session.Load<Dashboard>(asset.ContainerId);
					}
					else if (asset.ContainerId != null && asset.ContainerId.StartsWith("assetcontainer/"))
					{
						parent = session.Load<AssetContainer>(asset.ContainerId);
					}
					else if (asset.ContainerId == null && asset.HubId != null)
					{
						parent = session.Load<Hub>(asset.HubId);
					}
					else if (asset.ContainerId == null && asset.HubId == null)
					{
						parent = session.Load<Instance>(SettingsUtil.INSTANCE_ID);
					}

					entity.UpdateConstraints();

					session.Store(entity);
					// The entity is saved before its authorization path is computed, and that
					// change is persisted by the second save together with the cascading link to
					// the parent.
					session.SaveChanges();

					entity.UpdateAuthorizationPath();

					// Add security constraint.
					session.Advanced.AddCascadingChildDocuments(parent, entity.Id);

					session.SaveChanges();
				}

				_logger.Info("Created asset {0}.", entity.Id);
				_logger.Elapsed("CreateAsset", sw);

				return _mapper.Map<Asset, AssetDto>(entity);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Loads one asset as a DTO after access checks on the hub or, for a null hubid, on the
		/// instance.
		/// </summary>
		public object Load(string execid, string hubid, string assetid)
		{
			var sw = Stopwatch.StartNew();

			try
			{
				AssetDto result;

				using (var session = _store.OpenSession())
				{
					if (hubid == null)
					{
						if (!_auth.IsAllowed(execid, Instance.Operation.AccessInstance, SettingsUtil.INSTANCE_ID))
						{
							return "Permission denied.";
						}
					}
					else
					{
						if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
						{
							return "Permission denied.";
						}
					}

					var asset = session.Load<Asset>(assetid);
					// An asset from a different hub is reported as a denial, so a null hubid only
					// reaches assets with no hub.
					if (asset != null && asset.HubId != hubid)
					{
						return "Permission denied.";
					}

					result = _mapper.Map<Asset, AssetDto>(asset);
				}

				_logger.Elapsed("Load", sw);

				return result;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// The first asset of a type for the server (key ':Server') and for each hub the user may
		/// access (key '<hub id>:<hub name>', null when the hub has none), one page of hubs at a time;
		/// pages is the number of hub pages.
		/// </summary>
		public object GetFirstForServerAndHubs(string execid, string assettype, int pagesize, int page, out int pages, bool wait = false)
		{
			var sw = Stopwatch.StartNew();
			pages = 0;

			try
			{
				var hubs = _auth.GetSecureItems(_auth.GetSecurePaths(execid, Hub.Operation.AccessHub.ToAuthString(), wait), "Hubs",
					orderby: x => x.Tag, take: Int32.MaxValue, wait: wait).ToArray();

				// Rounds up so a partial last page counts: 25 hubs with pagesize 10 gives 3 pages;
				// a pagesize of 0 or less gives 0 pages.
				pages = pagesize > 0 ? (int)Math.Ceiling((double)hubs.Length / pagesize) : 0;

				var result = new Dictionary<string, AssetDto>();

				using (var session = _store.OpenSession())
				{
					// Finds the earliest-created asset of the requested type in a hub, or at
					// instance level when passed null.
					Func<string, AssetDto> first = hubid =>
					{
						var query = session.Query<Asset>();
						if (wait) query = query.Customize(x => x.WaitForNonStaleResultsAsOfNow());
						var asset = query.Where(x => x.HubId == hubid && x.AssetType == assettype).OrderBy(x => x.Created).FirstOrDefault();
						return asset == null ? null : _mapper.Map<Asset, AssetDto>(asset);
					};

					// The server entry is added before the hub loop so it is present on every
					// page.
					result.Add(":Server", first(null));

					// The skip count is computed in long and capped at Int32.MaxValue so a large
					// page times pagesize cannot overflow; for example page 300000 with pagesize
					// 10000 skips all hubs.
					foreach (var hub in hubs.Skip((int)Math.Min((long)page * pagesize, Int32.MaxValue)).Take(pagesize))
					{
						// Indexer assignment lets a repeated key overwrite instead of throwing.
						result[hub.EntityId + ":" + hub.Tag] = first(hub.EntityId);
					}
				}

				_logger.Elapsed("GetFirstForServerAndHubs", sw);

				return result;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Returns the AssetDtos, shaped by AssetTransformer, of every secure item whose tag ends
		/// with the resolved dashboard id, limited to Const.DEFAULT_QUERY_SIZE since no take is
		/// passed.
		/// </summary>
		public object LoadForDashboard(string execid, string dashboardguid)
		{
			var sw = Stopwatch.StartNew();

			try
			{
				var id = _dashboards.ResolveGuid(execid, dashboardguid);

				IEnumerable<AssetDto> assets;

				using (var session = _store.OpenSession())
				{
					if (!_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, id))
					{
						return "Permission denied.";
					}
					assets = _auth.GetSecureItems<AssetDto, Transformers.AssetTransformer>(
						(string)null, 
						"Assets", 
						x => 
							x.Tag.EndsWith(id));
				}

				_logger.Elapsed("LoadForDashboard", sw);

				return assets;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Loads one asset container as a DTO after a hub access check and a check that it belongs
		/// to that hub.
		/// </summary>
		public object LoadContainer(string execid, string hubid, string assetcontainerid)
		{
			var sw = Stopwatch.StartNew();

			try
			{
				AssetContainerDto result;

				using (var session = _store.OpenSession())
				{
					if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
					{
						return "Permission denied.";
					}
					var container = session.Load<AssetContainer>(assetcontainerid);
					if (container != null && container.HubId != hubid)
					{
						return "Permission denied.";
					}
					result = _mapper.Map<AssetContainer, AssetContainerDto>(container);
				}

				_logger.Elapsed("LoadContainer", sw);

				return result;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		public bool CheckAccessForDashboard(string execid, string guid)
		{
			var id = _dashboards.ResolveGuid(execid, guid);

			return _auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, id);
		}

		/// <summary>
		/// True only when the asset exists and the caller passes the dashboard check for dashboard
		/// assets and the hub check for hub assets; any exception is logged and gives false.
		/// </summary>
		public bool CheckAccess(string execid, string assetid)
		{
			Stopwatch.StartNew();

			try
			{
				using (var session = _store.OpenSession())
				{
					var asset = session.Load<Asset>(assetid);

					if (asset == null)
					{
						return false;
					}

					if(
						(asset.ContainerId != null) &&
						(asset.ContainerId.StartsWith("dashboard/")) && 
						!_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, asset.ContainerId))
					{
						return false;
					}

					if(asset.HubId != null && !_auth.IsAllowed(execid, Hub.Operation.AccessHub, asset.HubId))
					{
						return false;
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				_logger.ExceptionAsError(ex);
			}

			return false;
		}

		/// <summary>
		/// Returns the Data of the attachment stored under the asset id and item key, null when no
		/// such attachment exists, or a message string.
		/// </summary>
		public object GetAssetItem(string execid, string assetid, string itemkey)
		{
			var sw = Stopwatch.StartNew();

			try
			{
				_logger.Debug("Getting asset item {0}.", itemkey);

				Asset asset = null;
				
				using (var session = _store.OpenSession())
				{
					asset = session.Load<Asset>(assetid);
				}

				if (asset == null)
				{
					return "Cannot find asset.";
				}

				// With a null execid both permission checks are passed over and the item is
				// returned for any existing asset.
				if(execid != null)
				{
					if(
						(asset.ContainerId != null) && 
						asset.ContainerId.StartsWith("dashboard/") && 
						!_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, asset.ContainerId))
					{
						return "Permission denied.";
					}
					if(asset.HubId != null && !_auth.IsAllowed(execid, Hub.Operation.AccessHub, asset.HubId))
					{
						return "Permission denied.";
					}
				}

				var index = _store.DatabaseCommands.GetAttachment(assetid + ":" + itemkey);

				_logger.Info("Got asset item {0}.", itemkey);
				_logger.Elapsed("GetAssetItem", sw);

				if (index == null) return null;
				return index.Data;
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}
		/// <summary>
		/// Creates an asset container and links it under the hub root when it has no parent
		/// container, otherwise under that container.
		/// </summary>
		public object CreateContainer(string execid, AssetContainerDto container)
		{
			var sw = Stopwatch.StartNew();
			try
			{
				_logger.Debug("Creating asset container {0}", container.Name);

				// Access Check
				if (!_auth.IsAllowed(execid, Hub.Operation.CrudDashboardGroup, container.HubId)) return "Permission denied.";

				if (string.IsNullOrWhiteSpace(container.Name))
				{
					return "Asset container name cannot be null.";
				}

				// Container names are kept free of colons the same way asset names are.
				if (container.Name.Contains(":")) // Used to identify attachment / document.
				{
					return "Invalid character in Name.";
				}

				var entity = _mapper.Map<AssetContainerDto, AssetContainer>(container);

				// Update any constraints.
				entity.UpdateConstraints();

				using (var session = _store.OpenSession())
				{
					// Add to database.
					session.Store(entity);
					// Saved first so the entity has its stored id before it is linked to the
					// parent in the second save.
					session.SaveChanges();

					// Add security constraint.
					if(entity.ContainerId == null) // Hub.
					{
						// Add to hub.
						session.Advanced.AddCascadingChildDocuments(session.Load<Hub>(container.HubId), entity.Id);
					}
					else
					{
						session.Advanced.AddCascadingChildDocuments(session.Load<AssetContainer>(container.ContainerId), entity.Id);
					}
					session.SaveChanges();
				}

				_logger.Info("Created {0}.", entity.Id);
				_logger.Elapsed("CreateAssetContainer", sw);

				return _mapper.Map<AssetContainer, AssetContainerDto>(entity);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}
	}
}
