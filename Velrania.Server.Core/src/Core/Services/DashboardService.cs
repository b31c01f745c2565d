/*
 * Stores dashboards in RavenDB and serves them to callers after authorization checks: reading
 * dashboards with their XML definitions and data sources, creating, updating and deleting them,
 * ordering them within a group, moving them between groups, granting access, and handling
 * thumbnails and the hidden flag. Group listings go through the authorization service's
 * secure-item query and match authorization paths that contain the group id. Dashboard data items
 * are written as attachments keyed "data:dashboard:{guid}:{itemguid}" and registered as cascading
 * children of the dashboard document. Each dashboard has an Index for its place in its group, and
 * Create, ChangeIndex, Move and Reindex rewrite these as positions 0..n-1. Write methods return
 * null on success, or the saved Dashboard for Create and Update, and return a message string on
 * refusal or error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Transformers;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using AutoMapper;
using NLog;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Authorization;
using Raven.Client.Linq;
using Raven.Client.UniqueConstraints;
using Raven.Json.Linq;
using Raven.Bundles.Authorization.Model;
using System.Xml.Linq;

namespace Velrania.Server.Core.Services
{
    public class DashboardService : IDashboardService
    {
        private readonly IDocumentStore _store;
        private readonly IAuthorizationService _auth;
        private readonly IDashboardGroupService _groups;
        private readonly IHubService _hubs;
        private readonly IUserService _users;
        private readonly IActivityService _activity;
        private readonly IMappingEngine _mapper;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public DashboardService(IDocumentStore store, IAuthorizationService auth, IDashboardGroupService groups, IHubService hubs, IUserService users, IActivityService activity, IMappingEngine mapper)
        {
            _store = store;
            _auth = auth;
            _groups = groups;
            _hubs = hubs;
            _users = users;
            _activity = activity;
            _mapper = mapper;
        }

        public IEnumerable<DashboardInfoDto> GetDashboardInfosInGroup(string execid, string groupid)
        {
            var sp = Stopwatch.StartNew();
            IEnumerable<DashboardInfoDto> dtos = new DashboardInfoDto[0];
            var paths = _auth.GetSecurePaths(execid, "AccessDashboard", false);
            if (paths.Count() > 0)
            {
                var authpath = "*/" + groupid + "/*";
                dtos = _auth.GetSecureItems<DashboardInfoDto, DashboardInfoTransformer>(
                    paths, "Dashboards", null,
                    x => x.AuthorizationPath, authpath, take: Int32.MaxValue);
            }

            _logger.Elapsed("GetDashboardInfosInGroup", sp);
            return dtos;
        }

        /// <summary>
        /// Same query and pattern as GetDashboardInfosInGroup, but the transformer yields full
        /// Dashboard entities instead of info DTOs.
        /// </summary>
        public IEnumerable<Dashboard> GetDashboardsInGroup(string execid, string groupid)
        {
            var sp = Stopwatch.StartNew();
            IEnumerable<Dashboard> items = new Dashboard[0];
            var paths = _auth.GetSecurePaths(execid, "AccessDashboard", false);
            if (paths.Count() > 0)
            {
                var authpath = "*/" + groupid + "/*";
                items = _auth.GetSecureItems<Dashboard, DashboardTransformer>(
                    paths, "Dashboards", null, x => x.AuthorizationPath, authpath, take: Int32.MaxValue);
            }

            _logger.Elapsed("GetDashboardsInGroup", sp);
            return items;
        }

        /// <summary>
        /// Looks the dashboard up through the unique constraint on Guid. An unknown guid returns
        /// null straight from inside the session block, before the timing is logged.
        /// </summary>
        public string ResolveGuid(string execid, string guid)
        {
            var sp = Stopwatch.StartNew();
            Dashboard item;
            using (var session = _store.OpenSession())
            {
                item = session.LoadByUniqueConstraint<Dashboard>(x => x.Guid, guid);
                if (item == null) return null;
            }

            _logger.Elapsed("ResolveGuid", sp);
            return item?.Id;
        }

        /// <summary>
        /// Reads the DashboardPathLookup index for the entry matching all three names and returns
        /// its DashboardGuid, or null when none matches. SingleOrDefault throws if more than one
        /// entry matches.
        /// </summary>
        public string ResolveGuidFromPath(string execid, string hubname, string groupname, string dashboardname)
        {
            string result;
            using (var session = _store.OpenSession())
                result = session.Query<DashboardPathLookup.Result, DashboardPathLookup>()
                    .Where(x => x.HubName == hubname && x.GroupName == groupname && x.DashboardName == dashboardname)
                    .Select(x => x.DashboardGuid).SingleOrDefault();

            return result;
        }

        /// <summary>
        /// The unique key is the group id, a colon and the name, for example
        /// "dashboardgroup/4:Sales". This is why Create and Update refuse colons in names.
        /// </summary>
        public string ResolveName(string execid, string name, string groupid)
        {
            var sp = Stopwatch.StartNew();
            Dashboard item;
            using (var session = _store.OpenSession())
                item = session.LoadByUniqueConstraint<Dashboard>(x => x.UniqueId, groupid + ":" + name);

            _logger.Elapsed("ResolveName", sp);
            return item?.Id;
        }

        /// <summary>
        /// Three outcomes. The result is null when the caller has no access paths, no visible
        /// dashboard has this Tag, or an error occurs. It is false when the dashboard has not been
        /// modified after since. Otherwise it is the definition parsed as an XElement, or null when
        /// DefinitionString is null. The comparison is strict, so a Modified equal to since gives
        /// false.
        /// </summary>
        public object GetDashboardDefinition(string execid, string guid, DateTime since)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                object result = null;
                var paths = _auth.GetSecurePaths(execid, "AccessDashboard", false);
                Dashboard item = null;
                if (paths.Count() > 0)
                    item = _auth.GetSecureItems<Dashboard, DashboardTransformer>(
                        paths, "Dashboards",
                        x => x.Tag == guid).SingleOrDefault();

                if (item != null)
                {
                    // Update sets Modified on every save, so this check tells a client whether its
                    // cached copy of the definition is still current.
                    if (item.Modified > since)
                    {
                        if (item.DefinitionString != null)
                        {
                            result = XElement.Parse(item.DefinitionString);
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                else result = null;

                _logger.Elapsed("GetDashboardDefinition(since)", sp);

                return result;
            }
            catch (Exception ex)
            {
                _logger.ExceptionAsError(ex);
                return null;
            }
        }

        /// <summary>
        /// Same lookup as the overload above but without the modification check. take: 1 limits the
        /// query to a single match, so SingleOrDefault cannot see two results.
        /// </summary>
        public object GetDashboardDefinition(string execid, string guid)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                object result = null;
                var paths = _auth.GetSecurePaths(execid, "AccessDashboard", false);
                Dashboard item = null;
                if (paths.Count() > 0)
                    item = _auth.GetSecureItems<Dashboard, DashboardTransformer>(
                        paths, "Dashboards",
                        x => x.Tag == guid, take: 1).SingleOrDefault();
                if (item != null)
                {
                    if (item.DefinitionString != null)
                    {
                        result = XElement.Parse(item.DefinitionString);
                    }
                }

                _logger.Elapsed("GetDashboardDefinition", sp);

                return result;
            }
            catch (Exception ex)
            {
                _logger.ExceptionAsError(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the matching dashboard's DataSourceItems as they are stored. The result is null
        /// when the caller has no AccessDashboard paths or nothing matches the Tag. It is also null
        /// when the query returns more than one match, because SingleOrDefault then throws and the
        /// catch returns null.
        /// </summary>
        public object GetDataSources(string execid, string guid)
        {
            var sp = Stopwatch.StartNew();
            try
            {

                var paths = _auth.GetSecurePaths(execid, "AccessDashboard", false);
                Dashboard item = null;
                if (paths.Count() > 0)
                    item = _auth.GetSecureItems<Dashboard, DashboardTransformer>(
                        paths, "Dashboards",
                        x => x.Tag == guid).SingleOrDefault();

                if (item != null)
                {
                    _logger.Elapsed("GetDataSources", sp);
                    return item.DataSourceItems;
                  
                }

                _logger.Elapsed("GetDataSources", sp);
                return null;
                
            }
            catch (Exception ex)
            {
                _logger.ExceptionAsError(ex);
                return null;
            }
        }
        
        /// <summary>
        /// The data sources of a dashboard the user may access, as DTOs; an empty list when the
        /// dashboard is not found, the error text on failure.
        /// </summary>
        public object GetDataSources2(string execid, string guid)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                // The as cast turns a null result, or any other type, into null, which the next
                // line replaces with an empty array before mapping.
                var items = GetDataSources(execid, guid) as IEnumerable<DashboardDataSource>;

                var dtos = _mapper.Map<IEnumerable<DashboardDataSource>, IEnumerable<DataSourceItemDto>>(items ?? new DashboardDataSource[0]);

                _logger.Elapsed("GetDataSources2", sp);
                return dtos.ToArray();
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// The AccessDashboard check runs before the document is loaded. The result is either the
        /// DashboardDto or a message string, so callers must check the runtime type.
        /// </summary>
        public object Load(string execid, string dashboardid)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                if (!_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, dashboardid)) return "Permission denied.";

                Dashboard item;
                using (var session = _store.OpenSession())
                    item = session.Load<Dashboard>(dashboardid);

                var dto = _mapper.Map<Dashboard, DashboardDto>(item);

                _logger.Elapsed("Load", sp);
                return dto;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        public object Create(string execid, string groupid, DashboardDto dashboard)
        {
            var sw = Stopwatch.StartNew();
            _logger.Debug("Creating {0}.", dashboard.Name);
            try
            {
                // The permission is checked on the target group, PublishDashboard, since the
                // dashboard does not exist yet.
                if (!_auth.IsAllowed(execid, DashboardGroup.Operation.PublishDashboard, groupid)) return "Permission denied.";

                if (dashboard.Name.Contains(":")) return "Invalid character in Name.";

                Dashboard item = null;
                item = _mapper.Map<DashboardDto, Dashboard>(dashboard);
                item.DashboardGroupId = groupid;
                // The value -1 sorts before every existing dashboard, so when Reindex reads the
                // group the new one gets position 0 and the others shift up by one. For example,
                // existing 0,1,2 plus the new -1 become new 0, then 1,2,3.
                item.Index = -1;
                // Runs after DashboardGroupId is set, so any values it derives see the target
                // group.
                item.UpdateConstraints();

                using (var session = _store.OpenSession())
                {
                    var group = session.Load<DashboardGroup>(groupid);
                    // The hub id is taken from the loaded group, so the dashboard always sits in
                    // its group's hub.
                    item.HubId = group.HubId;

                    var now = DateTime.UtcNow;
                    item.Created = item.Modified = now;

                    // Each data item is written as an attachment before the document is stored.
                    // The returned keys are then registered as cascading child attachments of the
                    // document.
                    var attachments = PersistData(ref item);

                    session.Store(item); //Store Document action is added to the Commands list of the RavenDB Session 

                    session.Advanced.AddCascadingChildAttachments(item, attachments);

                    session.SaveChanges(); //Commands for saving are processed here, so now item has been saved

                    // The group is linked only after the first SaveChanges, once item.Id exists.
                    // The authorization path is set next, and the second SaveChanges writes it, in
                    // the same order as DashboardGroupService.Create.
                    session.Advanced.AddCascadingChildDocuments(group, item.Id);

                    item.UpdateAuthorizationPath();

                    session.SaveChanges();
                }

                // Roles and security are applied after both saves, once the document and its path
                // are in the store.
                _auth.CreateRoles(item);
                _auth.ApplySecurity(item);

                Reindex(groupid);
                // The patches in Reindex change only the stored documents, so the in-memory copy
                // is set to the 0 that Reindex gave it before it is logged and returned.
                item.Index = 0;

                _activity.AddActivity<DashboardDto>(execid, _mapper.Map<Dashboard, DashboardDto>(item), "add", item.HubId);

                _logger.Info("Created {0} in {1}.", item.UniqueId, item.HubId);

                _logger.Elapsed("Create", sw);

                return item;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// The caller passes if they hold UpdateDashboard on the dashboard. Otherwise they need
        /// both the Publisher role in update.HubId and AccessDashboard on the dashboard. The hub id
        /// for this check comes from the incoming DTO, not from the stored document.
        /// </summary>
        public object Update(string execid, string dashboardid, DashboardDto update)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                if (!_auth.IsAllowed(execid, Dashboard.Operation.UpdateDashboard, dashboardid))
                {
                    if (!_auth.IsInRole<Hub>(execid, Hub.Role.Publisher, update.HubId) || !_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, dashboardid))
                        return "Permission denied.";
                }

                if (update.Name.Contains(":")) return "Invalid character in Name.";

                Dashboard item;
                using (var session = _store.OpenSession())
                {
                    item = session.Load<Dashboard>(dashboardid);
                    // Maps onto the instance the session loaded, so the session still tracks it
                    // and SaveChanges writes the changed fields.
                    item = _mapper.Map<DashboardDto, Dashboard>(update, item);

                    var items = PersistData(ref item);
                    // Reads the cascade attachment keys from the document's metadata. Data keys
                    // that are no longer produced by PersistData are deleted, and so is every key
                    // starting with "thumbnail". For example, with stored keys for items A and B
                    // plus a thumbnail, and new data A and C, the keys for B and the thumbnail are
                    // deleted and the keys for A and C are registered.
                    var metas = session.Advanced.GetMetadataFor(item)["Raven-Cascade-Delete-Attachments"].Values<string>();

                    var todeletes1 = metas.Where(x => x.StartsWith("data:dashboard")).ToList();
                    var todeletes = todeletes1.Except(items).ToList();
                    var todeletes2 = metas.Where(x => x.StartsWith("thumbnail"));
                    todeletes.AddRange(todeletes2);
                    session.Advanced.DeleteAttachments(todeletes, item);
                    session.Advanced.AddCascadingChildAttachments(item, items);

                    item.UpdateConstraints();
                    item.UpdateAuthorizationPath();
                    // Setting Modified here is what lets GetDashboardDefinition(since) report the
                    // change.
                    item.Modified = DateTime.UtcNow;

                    session.SaveChanges();
                }

                _activity.AddActivity<DashboardDto>(execid, _mapper.Map<Dashboard, DashboardDto>(item), "update", item.HubId);

                _logger.Elapsed("Update", sp);
                _logger.Info("Updated {0}.", dashboardid);

                return item;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// For each data item, builds its attachment key, stores the MD5 of its Data on the item so
        /// the hash is saved with the document, and writes the item as an attachment. Empty Data
        /// gives an empty key list.
        /// </summary>
        private IEnumerable<string> PersistData(ref Dashboard dashboard)
        {

            var attachments = new List<string>();
            foreach (var item in dashboard.Data)
            {
                var key = $"data:dashboard:{dashboard.Guid}:{item.Guid}";
                attachments.Add(key);

                item.Hash = CryptoUtil.GetMd5(item.Data);

                DataUtil.PersistDataItemAsAttachment(_store, key, item); 
            }

            return attachments;
        }

        /// <summary>
        /// Fetches the headers of at most 128 attachments under the dashboard's data prefix. Each
        /// data item whose key is among them is filled from its attachment, and items without a
        /// stored attachment are left as they are.
        /// </summary>
        private void MaterializeData(ref Dashboard dashboard)
        {
            var keys = _store.DatabaseCommands
                .GetAttachmentHeadersStartingWith($"data:dashboard:{dashboard.Guid}", 0, 128);

            foreach (var item in dashboard.Data)
            {
                var key = $"data:dashboard:{dashboard.Guid}:{item.Guid}";
                if (keys.Any(x => x.Key == key))
                {
                    DataUtil.MaterializeDataItemFromAttachment(_store, key, item);  
                }
            }
        }

        /// <summary>
        /// Uses the same permission rule as Update, but the hub for the Publisher check comes from
        /// the hubid parameter. Only the ThumbnailRequested flag is set here; no image is produced
        /// in this method.
        /// </summary>
        public string GenerateThumbnail(string execid, string dashboardid, string hubid)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                if (!_auth.IsAllowed(execid, Dashboard.Operation.UpdateDashboard, dashboardid))
                {
                    if (!_auth.IsInRole<Hub>(execid, Hub.Role.Publisher, hubid) || !_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, dashboardid))
                        return "Permission denied.";
                }

                Dashboard item;
                using (var session = _store.OpenSession())
                {
                    item = session.Load<Dashboard>(dashboardid);
                    item.ThumbnailRequested = true;
                    session.SaveChanges();
                }

                _logger.Elapsed("GenerateThumbnail", sp);
                _logger.Info("Thumbnail requested {0}.", dashboardid);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        public string Delete(string execid, string dashboardid)
        {
            var sp = Stopwatch.StartNew();
            _logger.Debug("Deleting {0}.", dashboardid);
            try
            {
                // The hub id is loaded only when the direct DeleteDashboard check fails, so that
                // the Publisher-plus-access check can run.
                if (!_auth.IsAllowed(execid, Dashboard.Operation.DeleteDashboard, dashboardid))
                {
                    string hubid = null;
                    using (var session = _store.OpenSession())
                        hubid = session.Load<Dashboard>(dashboardid).HubId;
                    if (!_auth.IsInRole<Hub>(execid, Hub.Role.Publisher, hubid) || !_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, dashboardid))
                        return "Permission denied.";
                }
                Dashboard item;
                using (var session = _store.OpenSession())
                {
                    item = session.Load<Dashboard>(dashboardid);
                    // The activity entry is recorded before the delete, while the loaded item is
                    // still available to map.
                    _activity.AddActivity<DashboardDto>(execid, _mapper.Map<Dashboard, DashboardDto>(item), "delete", item.HubId);
                    session.Delete(item);
                    session.SaveChanges();
                }

                // Explicit permissions on the dashboard are cleared only after the document has
                // been deleted.
                _auth.ClearExplicitPermissions(dashboardid);

                _logger.Info("Deleted {0}.", dashboardid);
                _logger.Elapsed("Delete", sp);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        public string ChangeIndex(string execid, string dashboardid, int index)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                using (var session = _store.OpenSession())
                {
                    var item = session.Load<Dashboard>(dashboardid);
                    if (!_auth.IsAllowed(execid, DashboardGroup.Operation.ReindexDashboards, item.DashboardGroupId)) return "Permission denied.";

                    // Only the other dashboards the caller can see are renumbered, and they are
                    // loaded as tracked entities and sorted by Index. Take and Skip then insert
                    // the item at the requested position. Example: A(0), B(1), C(2), moving C to
                    // 1: others are [A,B], so Take(1)=[A], then C, then Skip(1)=[B], giving A=0,
                    // C=1, B=2. An index past the end appends the item. A negative index puts it
                    // first, because Take returns nothing and Skip returns everything.
                    var items = GetDashboardInfosInGroup(execid, item.DashboardGroupId).Where(x => x.Id != dashboardid).Select(x => x.Id).ToArray();
                    var itemlist = session.Load<Dashboard>(items).OrderBy(x => x.Index).ToList();
                    var list = itemlist.Take(index).Concat(new[] { item }).Concat(itemlist.Skip(index)).ToList();
                    for (var i = 0; i < list.Count(); i++) list[i].Index = i;
                    session.SaveChanges();

                    _logger.Info("Changed index of {0} to {1}.", dashboardid, index);
                    _logger.Elapsed("ChangeIndex", sp);
                }
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        public string Move(string execid, string dashboardid, string groupid, int index)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                string curgroup;
                using (var session = _store.OpenSession())
                {
                    #region guard
                    var item = session.Load<Dashboard>(dashboardid);
                    curgroup = item.DashboardGroupId;
                    // Guard rules: the caller needs PublishDashboard and AccessDashboardGroup on
                    // the target group. When the group changes, they also need access to the
                    // current group, plus either UpdateDashboard on the dashboard or
                    // PublishDashboard on the current group. The target group must be in the
                    // dashboard's hub.
                    if (!_auth.IsAllowed(execid, DashboardGroup.Operation.PublishDashboard, groupid) || !_auth.IsAllowed(execid, DashboardGroup.Operation.AccessDashboardGroup, groupid)) return "Permission denied.";

                    // join group is required if dashboard group differs
                    if (item.DashboardGroupId != groupid)
                    {
                        if (!_auth.IsAllowed(execid, DashboardGroup.Operation.AccessDashboardGroup, item.DashboardGroupId))
                            return "Permission denied.";
                        if (!_auth.IsAllowed(execid, Dashboard.Operation.UpdateDashboard, dashboardid) && !_auth.IsAllowed(execid, DashboardGroup.Operation.PublishDashboard, item.DashboardGroupId))
                            return "Permission denied.";
                    }
                    var group = session.Load<DashboardGroup>(groupid);
                    if (item.HubId != group.HubId) return "Permission denied.";
                    #endregion guard

                    // Order of the move: unlink from the old group, clear explicit permissions,
                    // retarget the group and authorization path, swap the group tag, link to the
                    // new group, patch the system permissions, then renumber the target and the
                    // source. Within one group the dashboard is unlinked and relinked to the same
                    // group, and both renumberings run on it.
                    var curgroupitem = session.Load<DashboardGroup>(curgroup);
                    session.Advanced.RemoveCascadingChildDocuments(curgroupitem, item.Id);
                    session.SaveChanges();

                    _auth.ClearExplicitPermissions(dashboardid);
                    session.SaveChanges();

                    item.DashboardGroupId = groupid;
                    item.UpdateConstraints();
                    item.Modified = DateTime.UtcNow;
                    item.UpdateAuthorizationPath();
                    session.SaveChanges();

                    // The authorization tags name the group as its id plus "/", so the old group's
                    // tag is removed and the new one added. Otherwise the document would stay
                    // tagged with both groups.
                    var auth = session.GetAuthorizationFor(item);
                    auth.Tags.Remove(string.Concat(curgroup, "/"));
                    auth.Tags.Add(string.Concat(groupid, "/"));
                    session.SetAuthorizationFor(item, auth);

                    session.Advanced.AddCascadingChildDocuments(group, item.Id);
                    session.SaveChanges();

                    // This patch goes straight to the database by id, outside the session's
                    // pending changes, using the script the dashboard itself provides.
                    session.Advanced.DocumentStore.DatabaseCommands.Patch(dashboardid, new ScriptedPatchRequest
                    {
                        Script = item.SystemPermissionsScript
                    });

                    // Same insertion as in ChangeIndex, applied to the target group, so index is
                    // the position in the new group.
                    var items = GetDashboardInfosInGroup(execid, groupid).Where(x => x.Id != dashboardid).Select(x => x.Id).ToArray();
                    var itemlist = session.Load<Dashboard>(items).OrderBy(x => x.Index).ToList();
                    var list = itemlist.Take(index).Concat(new[] { item }).Concat(itemlist.Skip(index)).ToList();
                    for (var i = 0; i < list.Count(); i++) list[i].Index = i;
                    session.SaveChanges();

                    // Closes the gap the dashboard left in its old group; for example, remaining
                    // indices 0,2,3 become 0,1,2.
                    Reindex(curgroup);

                    _logger.Elapsed("Move", sp);
                    _logger.Info("Moved {0} to {1}.", dashboardid, groupid);
                }
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
            return null;
        }

        /// <summary>
        /// Counts the group's dashboards through the ItemCounts index and waits for non-stale
        /// results, so recent writes are included. When the group has no entry the result is 0.
        /// </summary>
        private int GetHighIndex(string groupid)
        {
            using (var session = _store.OpenSession())
            {
                var item = session.Query<ItemCounts.Result, ItemCounts>()
                    .Customize(x => x.WaitForNonStaleResultsAsOfNow())
                    .Where(x => x.Parent == groupid && x.Item == "dashboards_in_dashboardgroup")
                    .SingleOrDefault();

                if (item != null) return item.Count;
                return 0;
            }
        }

        private void Reindex(string groupid)
        {
            try
            {
                var authpath = "*/" + groupid + "/*";
                // Matches the group's dashboards with the same path pattern as
                // GetDashboardInfosInGroup, but passes no set of secure paths.
                var items = _auth.GetSecureItems<DashboardInfoDto, DashboardInfoTransformer>(
                    (string)null, "Dashboards", null,
                    x => x.AuthorizationPath, authpath, take: Int32.MaxValue);

                if (items.Count() == 0) return;

                // OrderBy is stable, so dashboards with equal Index keep the query's order. Each
                // patch carries its position i and the target id, and that position becomes the
                // new Index; for example 0,2,3 becomes 0,1,2.
                var patches = items
                    .OrderBy(x => x.Index)
                    .Select((x, i) => new ScriptedPatchRequest
                {
                    Script = "this.Index = i;",
                    Values = { { "i", i }, { "id", x.Id } }
                });

                using (var session = _store.OpenSession())
                    foreach (var patch in patches)
                        session.Advanced.DocumentStore.DatabaseCommands.Patch((patch.Values["id"] as string), patch);
            }
            catch { }
        }

        /// <summary>
        /// Grants or revokes only AccessDashboard on this one dashboard, recorded under the id
        /// dashboardid + "/" + user or group id, for example "dashboard/12/user/9". The literal
        /// "user/1" is refused.
        /// </summary>
        public string SetAccess(string execid, string dashboardid, string userorusergroupid, bool canaccess)
        {
            var sp = Stopwatch.StartNew();
            if (!_auth.IsAllowed(execid, Dashboard.Operation.UpdateDashboard, dashboardid)) return "Permission denied.";
            if (userorusergroupid == "user/1") return "Cannot set permission for admin.";

            Func<string> getuid = () => dashboardid + "/" + userorusergroupid;

            using (var session = _store.OpenSession())
            {
                var item = session.Load<Dashboard>(dashboardid);
                var hubid = item.HubId;
                var groupid = item.DashboardGroupId;
            }

            try
            {
                // Ids that do not start with "user/" are handled as user groups; "usergroup/..."
                // does not match, because the character after "user" is "g".
                if (userorusergroupid.StartsWith("user/"))
                {
                    if (canaccess) _auth.GrantOperationToUser<Dashboard>(dashboardid, new Enum[] { Dashboard.Operation.AccessDashboard }, userorusergroupid, getuid());
                    else _auth.RevokeOperationFromUser<Dashboard>(dashboardid, new Enum[] { Dashboard.Operation.AccessDashboard }, userorusergroupid, getuid());
                }
                else
                {
                    // The Everyone group is replaced by the hub's Member security group. The text
                    // after the "usergroup/" prefix is passed to GetSecurityGroupId.
                    if (UserGroup.IsEveryoneGroup(userorusergroupid))
                        userorusergroupid = _auth.GetSecurityGroupId<Hub>(
                            userorusergroupid.Remove(0, "usergroup/".Length), Hub.Role.Member);

                    if (canaccess) _auth.GrantOperationToUserGroup<Dashboard>(dashboardid, new Enum[] { Dashboard.Operation.AccessDashboard }, userorusergroupid, getuid());
                    else _auth.RevokeOperationFromUserGroup<Dashboard>(dashboardid, new Enum[] { Dashboard.Operation.AccessDashboard }, userorusergroupid, getuid());
                }

                _logger.Info("Set access of {0} for {1} to {2}.", dashboardid, userorusergroupid, canaccess);
                _logger.Elapsed("SetAccess", sp);
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }

            return null;
        }

        /// <summary>
        /// Resolves the guid to an id, then checks AccessDashboard on that id. Any exception is
        /// logged and gives false.
        /// </summary>
        public bool CheckAccess(string execid, string dashboardguid)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                var dashboardid = ResolveGuid(execid, dashboardguid);
                return _auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, dashboardid);
            }
            catch (Exception ex)
            {
                _logger.ExceptionAsError(ex);
            }

            return false;
        }

        public object GetThumbnail(string execid, string dashboardguid, string size)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                // A null execid skips the access check entirely. With any other execid the caller
                // must have AccessDashboard on the dashboard.
                if (execid != null)
                    if (!CheckAccess(execid, dashboardguid))
                        return "Permission denied.";

                // The key is "thumbnail-", then the size, then the guid, joined with nothing in
                // between: size "small" and guid "abc" give "thumbnail-smallabc". A missing
                // attachment returns null.
                var res = _store.DatabaseCommands.GetAttachment($"thumbnail-{size}{dashboardguid}");
                if (res == null) return null;
                var bytes = res.Data;

                _logger.Elapsed("GetThumbnail", sp);

                return bytes;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        public string SetThumbnail(string execid, string dashboardguid, string size, Stream data)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                var dashboardid = ResolveGuid(execid, dashboardguid);
                if (!_auth.IsAllowed(execid, Dashboard.Operation.UpdateDashboard, dashboardid)) return "Permission denied.";

                var key = $"thumbnail-{size}{dashboardguid}";
                // The key matches the one GetThumbnail reads. The attachment is stored as
                // "image/png" before the dashboard document is touched.
                _store.DatabaseCommands.PutAttachment(key, null, data,
                    new RavenJObject { { "Content-Type", "image/png" } });

                using (var session = _store.OpenSession())
                {
                    var db = session.Load<Dashboard>(dashboardid);
                    // The key is removed and then added as a cascading child attachment of the
                    // dashboard, and SaveChanges writes the new list.
                    session.Advanced.RemoveCascadingChildAttachments(db, key);
                    session.Advanced.AddCascadingChildAttachments(db, key);
                    session.SaveChanges();
                }

                _logger.Elapsed("SetThumbnail", sp);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// hidden defaults to false, so a call that leaves it out makes the dashboard visible
        /// again.
        /// </summary>
        public string SetHidden(string execid, string dashboardid, bool hidden = false)
        {
            var sp = Stopwatch.StartNew();
            try
            {
                if (!_auth.IsAllowed(execid, Dashboard.Operation.UpdateDashboard, dashboardid)) return "Permission denied.";

                using (var session = _store.OpenSession())
                {
                    var dash = session.Load<Dashboard>(dashboardid);
                    dash.Hidden = hidden;
                    session.SaveChanges();
                }

                _logger.Elapsed("SetHidden", sp);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        public IEnumerable<string> GetNonCacheable(IEnumerable<string> dashboardids)
        {
            // A null or empty input returns an empty array without touching the store.
            if (dashboardids == null || dashboardids.Count() == 0) return new string[0];
            string ids;
            IQueryable<DashboardsByCachableStatus.Result> query;
            IEnumerable<string> cacheables;

            using (var session = _store.OpenSession())
            {
                // The ids are joined with spaces so Search can look for each of them in
                // DashboardIds. SearchOptions.And combines the search with the Cacheable == false
                // filter.
                ids = string.Join(" ", dashboardids);
                query = session.Query<DashboardsByCachableStatus.Result, DashboardsByCachableStatus>()
                    .Where(x => x.Cacheable == false)
                    .Search(x => x.DashboardIds, ids, 1, 
                        options: SearchOptions.And)
                    .TakeAll(session);

                // Collects every dashboard id of the matching non-cacheable entries and keeps only
                // those that were in the input. For example, input [d1,d2] and a non-cacheable
                // entry holding [d1,d3] give [d1].
                cacheables = query
                    .SelectMany(x => x.DashboardIds)
                    .Distinct()
                    .Intersect(dashboardids)
                    .ToArray();
            }

            return cacheables;
        }
    }
}
