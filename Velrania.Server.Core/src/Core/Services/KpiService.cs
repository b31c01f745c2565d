/*
 * Manages KPI groups, the KPIs inside them, each KPI's data views and the dashboards that list a
 * KPI, all as documents in a RavenDB store. Groups are DataConnection documents handled through
 * the base class's connection helpers; KPIs are Kpi documents under a group or under a parent KPI,
 * and Browse reads that tree from the KpiHeirarchy index. Siblings are ordered by an Index field:
 * creation appends at the sibling count from Browse, while deletes and reorders shift the other
 * siblings with server-side patch scripts. Creates, updates and deletes also keep cascading child
 * document links and authorization paths in step. Most public methods check a permission first and
 * return "Permission denied.", null on a successful write, or whatever ExceptionAsError returns
 * when an exception is caught.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Raven.Abstractions.Data;
using Raven.Client;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Indexes;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Transformers;
using Raven.Client.Linq;
using AutoMapper;

namespace Velrania.Server.Core.Services
{
    public partial class KpiService : DataServiceBase, IKpiService
    { 
        #region DataServiceBase Interface

        private readonly IHubService _hubs;

        /// <summary>
        /// Receives an "add", "update" or "delete" activity entry, built from a KpiDto, after each
        /// successful KPI create, update or delete.
        /// </summary>
        private readonly IActivityService _activity;

        /// <summary>
        /// The store, authorization, instance and mapping services go to DataServiceBase; only the
        /// hub and activity services are kept here.
        /// </summary>
        public KpiService(IDocumentStore store, 
            IAuthorizationService auth, 
            IInstanceService instance, 
            IHubService hubs, 
            IActivityService activity,
            IMappingEngine mapper)
            : base(store, auth, instance, mapper)
        {
            this._hubs = hubs;
            this._activity = activity;
        }

        /// <summary>
        /// Each read calls NLog's GetCurrentClassLogger instead of returning a cached instance; the
        /// Elapsed and ExceptionAsError helpers used below run through this logger.
        /// </summary>
        internal override NLog.Logger _logger
        {
            get { return NLog.LogManager.GetCurrentClassLogger(); }
        }

        #endregion DataServiceBase Interface

        #region KPI Group Operations

        /// <summary>
        /// A group is created as a connection through the base class with true as the flag, the
        /// same flag LoadGroup passes. The lambda hands CreateConnection the number of entries
        /// Browse lists directly under the hub node, found by passing the hub id as the container
        /// and waiting for a fresh index.
        /// </summary>
        public object CreateGroup(string execid, string hubid, string datatype, DataConnectionDto kpigroup)
        {
            return CreateConnection(execid, hubid, null, datatype, kpigroup, true, ()=>
            {
                // If Browse returns its denial string or null, the as cast yields null and reading
                // Length throws.
                var cur = Browse(execid, hubid, hubid, true) as string[];
                return cur.Length;
            });
        }

        /// <summary>
        /// Loads the group through the base class's connection loader, with the same true flag
        /// CreateGroup uses.
        /// </summary>
        public object LoadGroup(string execid, string id)
        {
            return LoadConnection(execid, id, true);
        }

        /// <summary>
        /// Deletes a group in a fixed order. Permission is checked on the hub, then each top-level
        /// KPI is deleted through DeleteKpi, which also removes that KPI's children. The hub's
        /// cascading link to the group is removed and saved, the group document is deleted and
        /// saved, and finally the groups that followed it in the same hub and container move up one
        /// place.
        /// </summary>
        public object DeleteGroup(string execid, string hubid, string groupid)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using (var session = _store.OpenSession())
                {
                    // does the user have permission
                    if (!_auth.IsAllowed(execid, Hub.Operation.CrudDataSourceContainer, hubid))
                    {
                        // The hub-level check runs before anything is deleted, so a denied caller
                        // changes nothing.
                        return "Permission denied.";
                    }

                    // find all kpis in the group
                    var kpiids = Browse(execid, hubid, groupid, true) as string[];
                    // delete each one
                    foreach (var kpiid in kpiids)
                    {
                        // split the id on the colon - format is "{id}:kpi"
                        var path = kpiid.SplitOnColon();
                        
                        // DeleteKpi needs only these three fields. GroupId drives its permission
                        // check, Id drives the child lookup and the document load, and the null
                        // ParentId makes it remove the cascading link from the group rather than
                        // from a parent KPI.
                        var kpi = new KpiDto()
                        {
                            Id = path[0],
                            GroupId = groupid,
                            ParentId = null
                        };

                        // This is the three-argument overload, so reindex is true and the
                        // remaining top-level siblings shift down after each deletion. The first
                        // non-null result, a denial or an error, stops the loop and is returned.
                        // KPIs deleted before that point stay deleted, because each DeleteKpi call
                        // saves in its own session.
                        var result = DeleteKpi(execid, hubid, kpi);
                        if (result != null)
                        {
                            return result;
                        }
                    }

                    // remove child includes
                    var hub = session.Load<Hub>(hubid);
                    // The hub's link to the group is removed and saved before the group document
                    // itself is loaded and deleted.
                    session.Advanced.RemoveCascadingChildDocuments(hub, groupid);

                    session.SaveChanges();

                    // load it
                    var group = session.Load<DataConnection>(groupid);

                    // delete it
                    session.Delete(group);

                    // The deleted group instance is still read after this save; its ContainerId,
                    // HubId and Index feed the patch values below.
                    session.SaveChanges();

                    // modify the index on sibling groups
                    var patch = new ScriptedPatchRequest()
                    {
                        Script = @"if ((this.IsKpi === true) && (this.HubId === hub) && (this.ContainerId === container) && (this.Index > originalindex)) {
                                      this.Index--;
                                   }",

                        Values = new Dictionary<string, object>() 
                        { 
                            { "container", group.ContainerId },
                            { "hub", group.HubId },
                            { "originalindex", group.Index }
                        }
                    };

                    // Patches every document whose id starts with dataconnection/, but the script
                    // changes only KPI groups (IsKpi true) in the same hub and container whose
                    // Index was above the deleted group's. Example: groups at 0, 1, 2 and 3,
                    // delete the one at 1: the groups at 2 and 3 become 1 and 2, leaving no gap.
                    // The final true is the allowStale argument.
                    this._store.DatabaseCommands.UpdateByIndex(
                        "Raven/DocumentsByEntityName", 
			            new IndexQuery 
                        {
				            Query = "__document_id: dataconnection/*",
				            Cutoff = DateTime.UtcNow
			            }, 
                        patch, 
                        true);
                }

                // Timing is logged only when the whole deletion succeeded; null signals success to
                // the caller.
                _logger.Elapsed("DeleteGroup", sw);

                return null;
            }
            catch (Exception e)
            {
                // Any exception, including one thrown partway through the KPI loop, becomes the
                // error result from ExceptionAsError.
                return _logger.ExceptionAsError(e);
            }
        }

        /// <summary>
        /// Delegates to the base class's UpdateConnection with only the group id and the update;
        /// hubid is not passed on.
        /// </summary>
        public object UpdateGroup(string execid, string hubid, string groupid, DataConnectionDto update)
        {
            return UpdateConnection(execid, groupid, update);
        }

        /// <summary>
        /// Moves a group from the Index held in the caller's DTO to index and shifts the groups in
        /// between by one, so Index values stay contiguous. The result is correct only if
        /// group.Index, group.ContainerId and group.HubId match what is stored.
        /// </summary>
        public object ReorderGroup(string execid, string hubid, DataConnectionDto group, int index)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                _logger.Debug("Reorder kpi group {0}.", group.Name);

                // existing permission is access kpi group
                if (!this._auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, group.Id))
                {
                    // Unlike DeleteGroup, which checks a hub-level operation, reordering checks
                    // the modify operation on the group itself.
                    return "Permission denied.";
                }

                // modify the index on all group elements
                var patch = new ScriptedPatchRequest()
                {
                    Script = @"if ((this.IsKpi === true) && (this.HubId === hub) && (this.ContainerId === parent)) {
                                  if (this.Index === originalindex) {
                                     this.Index = newindex;
                                  }
                                  else {
                                     if ((newindex > originalindex) && (this.Index > originalindex) && (this.Index <= newindex)) {
                                        this.Index--;
                                     }
                                     else if ((newindex < originalindex) && (this.Index < originalindex) && (this.Index >= newindex)) {
                                        this.Index++;
                                     }
                                  }
                               }",

                    Values = new Dictionary<string, object>() 
                    { 
                        { "parent", group.ContainerId },
                        { "hub", group.HubId },
                        { "originalindex", group.Index },
                        { "newindex", index }
                    }
                };

                // The script moves the group whose Index equals originalindex to newindex. Moving
                // down from 1 to 3 decrements the groups at 2 and 3 to 1 and 2. Moving up from 3
                // to 1 increments the groups at 1 and 2 to 2 and 3. Groups outside that range and
                // equal indexes are left alone. The final false is the allowStale argument.
                this._store.DatabaseCommands.UpdateByIndex(
                    "Raven/DocumentsByEntityName", 
			        new IndexQuery 
                    {
				        Query = "__document_id: dataconnection/*",
                        Cutoff = DateTime.UtcNow
			        }, 
                    patch, 
                    false);
            }
            catch (Exception e)
            {
                // The catch returns before the info and timing logs below, so those run only after
                // a successful patch request.
                return _logger.ExceptionAsError(e);
            }

            this._logger.Info("Reordered kpi group {0}.", group.Id);
            _logger.Elapsed("ReorderGroup", sw);

            return null;
        }

        #endregion KPI Group Operations

        #region KPI Operations

        /// <summary>
        /// Returns one KPI with its views keyed by KPI type. Access is checked on the caller's
        /// groupid, and the KPI must belong to that group. View ids come from the
        /// UpdatableDataViews index, waiting until it reflects writes made before the query, and
        /// the full DataView documents are then loaded by those ids.
        /// </summary>
        public object Load(string execid, string groupid, string id)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                KpiDto dto;

                using (var session = _store.OpenSession())
                {
                    // validate user has valid permission to access data connection
                    if (!this._auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, groupid))
                    {
                        return "Permission denied.";
                    }

                    // Only KpiType and Id are projected; the full DataView documents are loaded by
                    // id when the DTO is built.
                    var views = session.Query<DataView, UpdatableDataViews>()
                        .Customize(x => x.WaitForNonStaleResultsAsOfNow())
                        .Where(x => x.KpiId == id)
                        .Select(x => new { KpiType = x.KpiType, Id = x.Id })
                        .ToArray();

                    // load the kpi - should throw if dne
                    var kpi = session.Load<Kpi>(id);

                    // The permission check above was made against the groupid the caller named.
                    // This ties the KPI to that group, so naming a group the caller can access
                    // does not expose a KPI from another group.
                    if (kpi != null && kpi.GroupId != groupid)
                    {
                        return "Permission denied.";
                    }

                    // create the dto
                    dto = _mapper.Map<Kpi, KpiDto>(kpi);
                    // ToDictionary throws if two views of this KPI share a KpiType. CreateKpi and
                    // UpdateKpi set KpiType from dictionary keys, which keeps it unique per KPI.
                    dto.Views = session.Load<DataView>(views.Select(x => x.Id))
                        .ToDictionary(x => x.KpiType, x => _mapper.Map<DataView, DataViewDto>(x));
                }

                _logger.Elapsed("LoadKpi", sw);

                return dto;
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
        }

        /// <summary>
        /// Creates a KPI in two sessions. The first stores the KPI at the end of its sibling list,
        /// saves it to obtain an id, links it as a cascading child of its group or parent KPI, and
        /// saves its authorization path. The second stores one DataView per entry in kpi.Views,
        /// saving after each, and links the views to the KPI. Refresh requests for the new views
        /// run only after both sessions have saved.
        /// </summary>
        public object CreateKpi(string execid, string hubid, KpiDto kpi)
        {
            var sw = Stopwatch.StartNew();
            
            try
            {
                _logger.Debug("Creating kpi {0}.", kpi.Name);
                
                // validate user has valid permission to access kpi
                if (!this._auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, kpi.GroupId))
                {
                    // Creation needs the modify operation on the target group, even when the new
                    // KPI is nested under a parent KPI.
                    return "Permission denied.";
                }

                // validate name doesnt contain invalid characters
                if (kpi.Name.Contains(":"))
                {
                    // A colon in the name is refused before any document is written; UpdateKpi
                    // applies the same rule.
                    return "Invalid character in Name.";
                }

                // get actions for after success
                var actions = new List<Action>();

                // find other items in same heirarchy to compute index
                var cur = Browse(execid, hubid, kpi.ParentId ?? kpi.GroupId, true) as string[]; 

                // map to kpi object
                var newkpi = this._mapper.Map<KpiDto, Kpi>(kpi);

                // set the index to last item
                newkpi.Index = cur.Length;

                // set the hub id
                newkpi.HubId = hubid;

                // update constraints based on parent dependencies
                newkpi.UpdateConstraints();

                // The KPI is stored and saved before it is linked, because the cascading link and
                // the authorization path both use newkpi.Id.
                using (var session = this._store.OpenSession())
                {
                    // store the new items
                    session.Store(newkpi);

                    // save changes so we have the id populated
                    session.SaveChanges();

                    // add cascading child documents for security to container
                    if (newkpi.ParentId == null)
                    {
                        // A top-level KPI, one with a null ParentId, is linked to its group.
                        // DeleteKpi uses the same ParentId test to decide where to remove the
                        // link.
                        var group = session.Load<DataConnection>(kpi.GroupId);
                        session.Advanced.AddCascadingChildDocuments(group, newkpi.Id);
                    }
                    else
                    {
                        // A nested KPI is linked to its parent KPI instead, so deleting the parent
                        // reaches it through Browse.
                        var parent = session.Load<Kpi>(kpi.ParentId);
                        session.Advanced.AddCascadingChildDocuments(parent, newkpi.Id);
                    }

                    // update the authorization path
                    newkpi.UpdateAuthorizationPath();

                    // save changes so all is populated
                    session.SaveChanges();
                }

                // check for data views
                var newdataviews = new List<DataView>();
                // A second session loads the group again, here only to copy its DataType onto
                // every new view.
                using (var session = this._store.OpenSession())
                {
                    // load the group
                    var group = session.Load<DataConnection>(kpi.GroupId);

                    // create new objects from the map
                    foreach (var view in kpi.Views)
                    {
                        // Each Views entry maps a KPI type key to a view DTO. The fields set below
                        // override whatever the mapping produced.
                        var newview = this._mapper.Map<DataViewDto, DataView>(view.Value);

                        // set defauls for empty properties (cant be set from app)
                        newview.Name = kpi.Name;
                        newview.HubId = hubid;
                        newview.DataConnectionId = kpi.GroupId;
                        newview.IsRealtime = false;
                        // The view's KpiType is taken from the dictionary key, which makes it
                        // unique per KPI; Load and the multi-KPI reader key their results by it.
                        newview.KpiType = view.Key;
                        // newkpi.Id was assigned by the first session's save, so each view points
                        // at the stored KPI.
                        newview.KpiId = newkpi.Id;
                        newview.DataType = group.DataType;
                        newview.IsActive = true;

                        // update constraints based on parent dependencies
                        newview.UpdateConstraints();

                        // The list collects the views in memory for the cascading link and for the
                        // returned DTO.
                        newdataviews.Add(newview);

                        // store the views
                        session.Store(newview);
                        // save changes so we have the id populated
                        session.SaveChanges();

                        // update the authorization path
                        newview.UpdateAuthorizationPath();

                        // add action to trigger a refresh of the new view after successful creation
                        actions.Add(() =>
                        {
                            // The closure captures newview, whose Id has been assigned by the save
                            // above by the time the action runs after both sessions finish.
                            this.RequestDataRefresh(execid, kpi.GroupId, newview.Id);
                        });

                    }

                    // save changes so all is populated
                    session.SaveChanges();

                    // assign child documents to the parent for security (do this after save)
                    var stored_kpi = session.Load<Kpi>(newkpi.Id);

                    // add cascading child documents for visual
                    session.Advanced.AddCascadingChildDocuments(stored_kpi, newdataviews
                        .Select(x => x.Id));

                    // save changes so all is populated
                    session.SaveChanges();
                }

                // map back to a dto for return
                var dto = this._mapper.Map<Kpi, KpiDto>(newkpi);
                // The returned views are built from the in-memory list, not reloaded, so they hold
                // the values set above.
                dto.Views = newdataviews.ToDictionary(
                    x => x.KpiType, 
                    x => this._mapper.Map<DataView, DataViewDto>(x));


                // execute registered actions now that we are successful
                foreach (var act in actions)
                {
                    // Refresh requests go out only after every save succeeded; an exception
                    // earlier in the method means none are sent.
                    act();
                }

                // insert activity log
                this._activity.AddActivity<KpiDto>(execid, dto, "add", hubid);

                this._logger.Info("Created kpi {0}.", newkpi.Id);
                _logger.Elapsed("CreateKpi", sw);

                return dto;
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
        }

        /// <summary>
        /// This overload is chosen for calls without a fourth argument, since C# prefers an exact
        /// parameter match over one that needs a default. It always passes reindex true, so the
        /// deleted KPI's siblings shift down.
        /// </summary>
        public object DeleteKpi(string execid, string hubid, KpiDto kpi)
        {
            return DeleteKpi(execid, hubid, kpi, true);
        }

        /// <summary>
        /// Deletes a KPI and everything under it in a fixed order. The modify check is made on the
        /// group, child KPIs are deleted recursively without reindexing, and dashboard references
        /// are cleared. Then the link from the group or parent is removed, the document is deleted
        /// and saved, and the later siblings are shifted down when reindex is true.
        /// </summary>
        public object DeleteKpi(string execid, string hubid, KpiDto kpi, bool reindex = false)
        {
            var sw = Stopwatch.StartNew();

    	    try
            {
                _logger.Debug("Deleteing kpi {0}.", kpi.Id);

                // existing permission is access kpi group
                if (!this._auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, kpi.GroupId))
                {
                    return "Permission denied.";
                }

                // delete child items - their children will also be deleted
                var children = this.Browse(execid, hubid, kpi.Id, true) as string[];
                foreach(var child in children)
                {
                    var path = child.SplitOnColon();

                    // ParentId is this KPI, so each child's cascading link is removed from this
                    // KPI rather than from the group.
                    var childkpi = new KpiDto()
                    {
                        Id = path[0],
                        GroupId = kpi.GroupId,
                        ParentId = kpi.Id
                    };

                    // Children are deleted without reindexing, because all of this KPI's children
                    // go away together; each child's result is not checked.
                    this.DeleteKpi(execid, hubid, childkpi, false);
                }

                // remove references to this kpi in dashboards
                var related = this.GetRelatedDashboards(execid, kpi.GroupId, kpi.Id, true);
                // GetRelatedDashboards returns a result array on success and a string or error
                // result otherwise, so this type test runs the cleanup only when the query worked.
                // Replacing the list with an empty one removes this KPI from every dashboard that
                // lists it.
                if (related is Velrania.Server.Indexes.OrderedRelatedDashboardsByKpi.Result[])
                {
                    this.ReplaceRelatedDashboards(execid, kpi.GroupId, kpi.Id, new string[0]);
                }

                Kpi existing;

                using (var session = this._store.OpenSession())
                {
                    // remove child includes
                    if (kpi.ParentId == null)
                    {
                        // The link is removed from the same container CreateKpi added it to,
                        // chosen by the same null ParentId test.
                        var group = session.Load<DataConnection>(kpi.GroupId);
                        session.Advanced.RemoveCascadingChildDocuments(group, kpi.Id);
                    }
                    else
                    {
                        // A nested KPI's link lives on its parent KPI.
                        var parent = session.Load<Kpi>(kpi.ParentId);
                        session.Advanced.RemoveCascadingChildDocuments(parent, kpi.Id);
                    }

                    // load it - should throw if DNE
                    existing = session.Load<Kpi>(kpi.Id);

                    // remove it
                    session.Delete(existing);

                    // save all changes
                    session.SaveChanges();
                }

                // on success, re-index since we just deleted one
                if (reindex)
                {
                    // existing holds the stored ParentId, GroupId, HubId and Index, read before
                    // the deletion was saved. Siblings with the same hub, parent and group and a
                    // higher Index move up one: deleting the KPI at 2 among 0 to 4 turns 3 and 4
                    // into 2 and 3.
                    var patch = new ScriptedPatchRequest()
                    {
                        Script = @"if ((this.HubId === hub) && (this.ParentId === parent) && (this.GroupId === group) && (this.Index > originalindex)) {
                                  this.Index--;
                               }",

                        Values = new Dictionary<string, object>() 
                        { 
                            { "parent", existing.ParentId },
                            { "group", existing.GroupId },
                            { "hub", existing.HubId },
                            { "originalindex", existing.Index }
                        }
                    };

                    // The query limits the patch to ids starting with kpi/, and the final true is
                    // the allowStale argument.
                    this._store.DatabaseCommands.UpdateByIndex(
                        "Raven/DocumentsByEntityName", 
			            new IndexQuery 
                        {
				            Query = "__document_id: kpi/*",
				            Cutoff = DateTime.UtcNow
			            }, 
                        patch, 
                        true);
                }

                // insert activity log
                _activity.AddActivity<KpiDto>(execid, this._mapper.Map<Kpi, KpiDto>(existing), "delete", hubid);

                // Only reached when every step succeeded, so null here means the whole subtree was
                // deleted.
                this._logger.Info("Deleted kpi {0}.", kpi.Id);
                _logger.Elapsed("DeleteKpi", sw);

                return null;
    	    }
    	    catch(Exception e)
    	    {
                // An exception in any step, including a failing child deletion that throws,
                // returns the error result; steps already saved stay saved.
                return _logger.ExceptionAsError(e);
    	    }
        }

        /// <summary>
        /// Updates a KPI and reconciles its views against update.Views by KPI type. Types that are
        /// no longer present are deleted and unlinked, new types get new DataView documents, and
        /// types present on both sides are remapped onto the stored view. The KPI is then linked to
        /// all kept views. The deferred actions for new and changed views run after the session
        /// block closes.
        /// </summary>
        public object UpdateKpi(string execid, string hubid, KpiDto update)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                _logger.Debug("Updating kpi {0}.", update.Id);

                if (!this._auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, update.GroupId))
                {
                    // The modify check is on the group named in the update; the check below ties
                    // the stored KPI to that group.
                    return "Permission denied.";
                }

                if (update.Name.Contains(":"))
                {
                    // The same colon rule as CreateKpi.
                    return "Invalid character in Name.";
                }

                // Holds per-view work to run after the main saves.
                var actions = new List<Action>();

                KpiDto dto;

                using (var session = _store.OpenSession())
                {
                    var group = session.Load<DataConnection>(update.GroupId);
                    var original = session.Load<Kpi>(update.Id);

                    // As in Load, the group in the update must be the KPI's stored group,
                    // otherwise the earlier permission check would not cover this KPI.
                    if (original != null && original.GroupId != update.GroupId)
                    {
                        return "Permission denied.";
                    }
                    
                    // get the views
                    var views = session.Query<DataView, UpdatableDataViews>()
                        .Customize(x => x.WaitForNonStaleResultsAsOfNow())
                        .Where(x => x.KpiId == original.Id)
                        .Select(x => new { KpiType = x.KpiType, Id = x.Id })
                        .ToDictionary(x => x.KpiType, x => x.Id);

                    // update the kpi recursively
                    original = _mapper.Map<KpiDto, Kpi>(update, original);
                    // Modified is set to the current UTC time after mapping, so a value sent by
                    // the client does not survive.
                    original.Modified = DateTime.UtcNow;
                    // The authorization path is recomputed after the mapping, in case a mapped
                    // field changed it.
                    original.UpdateAuthorizationPath();

                    // check to see if the views need to be removed
                    var removes = views.Keys.Except(update.Views.Keys);
                    // Removed types are the stored view types missing from the update's keys.
                    if (removes.Count() > 0)
                    {
                        // need to remove authorization children references for this hub
                        var authChildsToRemove = new List<string>();

                        // remove them
                        foreach (var rem in removes)
                        {
                            // retrieve the id
                            session.Advanced.DocumentStore.DatabaseCommands.Delete(views[rem], null);

                            // append it
                            authChildsToRemove.Add(views[rem]);
                        }

                        // do cascading security deletes
                        session.Advanced.RemoveCascadingChildDocuments(original, authChildsToRemove);

                        // The view documents are deleted through the store's commands directly,
                        // not through the session, while the unlinking happens in the session and
                        // is persisted by this save.
                        session.SaveChanges();
                    }

                    // check to see if you have to create a new view for this connection type
                    var adds = update.Views.Keys.Except(views.Keys);
                    // Collects both the added and the updated views; the cascading links and the
                    // returned Views are built from this list, so removed types appear in neither.
                    var neweviews = new List<DataView>();
                    foreach (var add in adds)
                    {
                        // Each added KPI type key reads its view DTO from the update.
                        var view = update.Views[add];

                        var newview = this._mapper.Map<DataViewDto, DataView>(view);

                        // set defauls for empty properties (cant be set from app)
                        newview.Name = update.Name;
                        // New views get the same fixed defaults as in CreateKpi, with the name
                        // taken from the update.
                        newview.HubId = hubid;
                        newview.DataConnectionId = update.GroupId;
                        newview.IsRealtime = false;
                        // KpiType comes from the dictionary key, keeping one view per type.
                        newview.KpiType = add;
                        // The view points at the KPI being updated, whose id is unchanged.
                        newview.KpiId = update.Id;
                        newview.DataType = group.DataType;
                        // New views start active.
                        newview.IsActive = true;

                        // update constraints based on parent dependencies
                        newview.UpdateConstraints();

                        // save the new view
                        neweviews.Add(newview);

                        // store the object
                        session.Store(newview);

                        // Deferred until after the session block. The action sets the view's
                        // authorization path, calls SaveChanges on the captured session and
                        // requests a data refresh for the view.
                        actions.Add(() =>
                        {
                            // update the authorization path
                            newview.UpdateAuthorizationPath();

                            // submit new changes for access control
                            session.SaveChanges();

                            // tell the workers to refresh the new values across hubs and asset workers
                            this.RequestDataRefresh(execid, group.Id, newview.Id);
                        });
                    }

                    // update any existing
                    var intersects = update.Views.Keys.Intersect(views.Keys);
                    // Types present both in the update and in the store keep their existing view
                    // documents and ids.
                    foreach (var intersect in intersects)
                    {
                        // get the original
                        var originalview = session.Load<DataView>(views[intersect]);
                        
                        // get the name
                        var name = originalview.Name;

                        // remap it
                        originalview = _mapper.Map<DataViewDto, DataView>(update.Views[intersect], originalview);

                        // set the name
                        originalview.Name = name;

                        // save it
                        // already exists so we do not need to add constraints

                        // type gets removed for some reason
                        originalview.DataType = group.DataType;

                        // force typename since its not sent back from the client
                        originalview.KpiType = intersect;

                        // update constraints based on parent dependencies
                        originalview.UpdateConstraints();
                        
                        // Kept views join the list so the cascading links and the returned Views
                        // include them.
                        neweviews.Add(originalview);

                        // Same deferred steps as for added views, run against the remapped view.
                        actions.Add(() =>
                        {
                            // update the authorization path
                            originalview.UpdateAuthorizationPath();

                            // submit new changes for access control
                            session.SaveChanges();

                            // tell the workers to refresh the new values across hubs and asset workers
                            RequestDataRefresh(execid, group.Id, originalview.Id);
                        });
                    }

                    // save all unrelated changes (used for cascading)
                    session.SaveChanges();

                    // New views have ids by now, assigned when the session stored them. All views
                    // in the list, new and existing, are added as cascading children of the KPI.
                    session.Advanced.AddCascadingChildDocuments(original, neweviews.Select(x => x.Id));

                    session.SaveChanges();

                    // map back
                    dto = _mapper.Map<Kpi, KpiDto>(original);

                    // set the views
                    dto.Views = neweviews.ToDictionary(x => x.KpiType, x => _mapper.Map<DataView, DataViewDto>(x));
                }

                // execute registered actions after successful save
                foreach (var act in actions)
                {
                    // Runs each queued view action once the main saves have succeeded.
                    act();
                }

                // insert activity log
                this._activity.AddActivity<KpiDto>(execid, dto, "update", hubid);

                this._logger.Info("Updated kpi {0}.", dto.Id);
                _logger.Elapsed("CreateKpi", sw);

                // The returned Views hold only the added and updated views, which after this
                // update are all of the KPI's views.
                return dto;
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
        }

        /// <summary>
        /// Moves a KPI among the siblings that share its GroupId and ParentId, using the same
        /// shifting rule as ReorderGroup. It relies on kpi.Index in the caller's DTO matching the
        /// stored value.
        /// </summary>
        public object ReorderKpi(string execid, string hubid, KpiDto kpi, int index)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                _logger.Debug("Reorder kpi {0}.", kpi.Name);

                // existing permission is access kpi group
                if (!this._auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, kpi.GroupId))
                {
                    // Reordering needs the modify operation on the KPI's group.
                    return "Permission denied.";
                }

                // modify the index on all group members
                var patch = new ScriptedPatchRequest()
                {
                    Script = @"if (this.GroupId === group && this.ParentId === parent) {
                	if (this.Index === originalindex) {
                		this.Index = newindex;
                	}
                	else {
                		if ((newindex > originalindex) && (this.Index > originalindex) && (this.Index <= newindex)) {
                			this.Index--;
                		}
                		else if ((newindex < originalindex) && (this.Index < originalindex) && (this.Index >= newindex)) {
                			this.Index++;
                		}
                	}
                }",

                    Values = new Dictionary<string, object>() 
                    { 
                        { "group", kpi.GroupId },
                        { "parent", kpi.ParentId },
                        { "originalindex", kpi.Index },
                        { "newindex", index }
                    }
                };

                // With siblings at 0 to 4, moving the KPI at 4 to 1 increments those at 1, 2 and
                // 3. The moved KPI takes 1 and the KPI at 0 is untouched. The final false is the
                // allowStale argument.
                this._store.DatabaseCommands.UpdateByIndex(
                    "Raven/DocumentsByEntityName", 
			        new IndexQuery 
                    {
				        Query = "__document_id: kpi/*",
				        Cutoff = DateTime.UtcNow
			        }, 
                    patch, 
                    false);
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
            
            // Reached only when the patch request did not throw.
            this._logger.Info("Reordered kpi {0}.", kpi.Id);
            _logger.Elapsed("ReorderKpi", sw);

            return null;
        }
        

        #endregion KPI Operations

        #region KPI Browsing

        /// <summary>
        /// Lists the entries directly under a container in the KPI tree. A null container or the
        /// hub id itself means the hub level. The permission checked depends on the container: hub
        /// access for the hub, group access for ids starting with dataconnection/, and CanAccessKpi
        /// for ids starting with kpi/. It returns a denial string, a string array (empty for a
        /// known container with no index entry), or null when no document has that id.
        /// </summary>
        public object Browse(string execid, string hubid, string containerid, bool wait = false)
        {
            var sw = Stopwatch.StartNew();

            // validate (hub needs to check hub level, groups and items check group level)
            if ((containerid == null || containerid == hubid) && !this._auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
            {
                return "Permission denied.";
            }
            else if(containerid != null && containerid.StartsWith("dataconnection/") && !this._auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, containerid))
            {
                return "Permission denied.";
            }
            else if (containerid != null && containerid.StartsWith("kpi/") && !this.CanAccessKpi(execid, containerid))
            {
                return "Permission denied.";
            }

            // The index holds one result per node, whose Children lists that node's direct
            // entries.
            KpiHeirarchy.Result kpis = null;

            // The container is resolved to the hub id before querying, so a null container reads
            // the hub's own node.
            using (var session = this._store.OpenSession())
            {
                // if null get the items from the hub itself
                containerid = containerid ?? hubid;

                var query = session.Query<KpiHeirarchy.Result, KpiHeirarchy>();

                // wait for updates optionally
                if (wait == true)
                {
                    // Create and delete pass wait so entries written just before appear, since
                    // they count siblings or find children from this list.
                    query = query.Customize(x => x.WaitForNonStaleResults());
                }

                // find all groups that match hub and parent
                kpis = query
                    .Where(x => x.HubId == hubid && x.Node == containerid)
                    .SingleOrDefault();
            }

            // if it was null, but the id is real, just return an empty result rather than an error
            if (kpis == null)
            {
                if (containerid == null)
                {
                    kpis = new KpiHeirarchy.Result()
                    {
                        HubId = hubid,
                        Node = null,
                        Children = new string[] {}
                    };
                }
                else
                {
                    // check to see if the hub exists at all
                    using (var session = this._store.OpenSession())
                    {
                        // load the hub
                        var hub  = session.Advanced.DocumentStore.DatabaseCommands.Get(containerid);
                        // A raw Get of the container id: any existing document, whether hub, group
                        // or KPI, yields an empty list instead of null.
                        if (hub != null)
                        {
                            kpis = new KpiHeirarchy.Result()
                            {
                                HubId = hubid,
                                Node = containerid,
                                Children = new string[] {}
                            };
                        }
                        else
                        {
                            _logger.Elapsed("Browse", sw);
                            // An id with no document returns null, which callers' as string[]
                            // casts keep as null.
                            return null;
                        }
                    }
                }
            }

            // return the array
            _logger.Elapsed("Browse", sw);
            // The index's Children entries are returned as an array; callers split each entry on
            // its colon to get the KPI id.
            return kpis.Children.ToArray();
        }

        /// <summary>
        /// A KPI id with no document counts as accessible, so Browse goes on and returns null for
        /// it. An existing KPI needs access to its group.
        /// </summary>
        private bool CanAccessKpi(string execid, string kpiid)
        {
            using (var session = this._store.OpenSession())
            {
                var kpi = session.Load<Kpi>(kpiid);
                return kpi == null || this._auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, kpi.GroupId);
            }
        }

        /// <summary>
        /// Forwards to the two-argument MaterializeData with null as the second argument; the ref
        /// parameter is only read here.
        /// </summary>
        private void MaterializeData(ref DataItems.Result dataitem)
        {
            MaterializeData(dataitem, null);
        }
        #endregion KPI Browsing

        public object GetGroupsInHub(string execid, string hubid)
        {
            IEnumerable<DataConnectionDto> los = new DataConnectionDto[]{};

            using (this._store.OpenSession())
            {
                // get only the kpi groups which the subuser has access to
                var subquery = this._auth.GetSecurePaths(execid, "AccessDataConnection", false);
                // The paging arguments 0 and Int32.MaxValue ask for every match in one call.
                los = this._auth.GetSecureItems<DataConnectionDto, DataConnectionTransformer>(subquery,
                    "DataConnections",
                    x => x.Tag.EndsWith(":kpi"),
                    x => x.AuthorizationPath,
                    "/" + hubid + "/*",
                    null,
                    null,
                    0,
                    Int32.MaxValue,
                    false);
            }

            return los;
        }

        /// <summary>
        /// Returns the dashboards that list a KPI, as index results ordered by their Index for that
        /// KPI, after checking access to the group. DeleteKpi passes wait so dashboard changes made
        /// just before are included.
        /// </summary>
        public object GetRelatedDashboards(string execid, string groupid, string kpiid, bool wait = false)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                // validate user has valid permission to access data connection
                if (!this._auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, groupid))
                {
                    return "Permission denied.";
                }

                using(var session = this._store.OpenSession())
                {
                    // Each result carries a DashboardId, a KpiId and the KPI's Index within that
                    // dashboard's list.
                    var query = session.Query<OrderedRelatedDashboardsByKpi.Result, OrderedRelatedDashboardsByKpi>();

                    if (wait)
                    {
                        // Waiting as of now makes the query reflect writes made before it started.
                        query = query.Customize(x => x.WaitForNonStaleResultsAsOfNow());
                    }

                    // query all the related dashboards and the index for the kpi
                    return query.Where(x => x.KpiId == kpiid)
                        .OrderBy(x => x.Index)
                        .ToArray();
                } 
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
        }

        /// <summary>
        /// Replaces the set of dashboards that list a KPI. The session is used only for the query;
        /// every patch is sent straight to the store as its own command. First the KPI is removed
        /// from every dashboard that lists it, then it is appended to each id in dashboardids with
        /// Index equal to that id's position.
        /// </summary>
        public object ReplaceRelatedDashboards(string execid, string groupid, string kpiid, IEnumerable<string> dashboardids)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                // validate user has valid permission to access data connection
                if (!this._auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, groupid))
                {
                    return "Permission denied.";
                }

                using (var session = this._store.OpenSession())
                {
                    // query all the related dashboards
                    var rels = session.Query<OrderedRelatedDashboardsByKpi.Result, OrderedRelatedDashboardsByKpi>()
                        .Customize(x => x.WaitForNonStaleResultsAsOfNow())
                        .Where(x => x.KpiId == kpiid)
                        .ToArray();

                    // remove all my related kpis from other dashboards
                    rels.Select(x => new
                    {
                        Id = x.DashboardId,
                        Script = new ScriptedPatchRequest
                        {
                            Script = @"this.RelatedKpis = _.reject(this.RelatedKpis, function(kpi){
                                       return kpi.KpiId == id;
                                    });",

                            Values = new Dictionary<string, object>
                            {
                                {"id", kpiid}
                            }
                        }
                    }).ToList()
                    .ForEach(x =>
                    {
                        // The script uses the underscore library's reject to drop every entry
                        // whose KpiId equals this KPI, so duplicates go too.
                        session.Advanced.DocumentStore.DatabaseCommands.Patch(
                            x.Id,
                            x.Script);
                    });

                    // append me to related kpis of new dashboards
                    dashboardids.Select((x,i) => new
                    {
                        Id = x,
                        Script = new ScriptedPatchRequest
                        {
                            Script = @"this.RelatedKpis.push( { 'KpiId' : id, 'Index' : i });",

                            Values = new Dictionary<string, object>
                            {
                                {"id", kpiid},
                                {"i", i}
                            }
                        }
                    }).ToList()
                    .ForEach(x =>
                    {
                        // Each new dashboard gets one entry whose Index is its position: for ["a",
                        // "b"], a gets Index 0 and b gets Index 1. An empty sequence leaves the
                        // KPI on no dashboard, which DeleteKpi relies on.
                        session.Advanced.DocumentStore.DatabaseCommands.Patch(
                            x.Id,
                            x.Script);
                    });
                }

                // Null signals success; each patch has already been applied.
                return null;
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
        }

        /// <summary>
        /// Inserts a KPI into a dashboard at a given Index. Entries for this KPI at that Index or
        /// higher are first shifted up by one on their dashboards through direct patches, then the
        /// new entry is added through the session and saved. Example: entries at 0, 1 and 2, insert
        /// at 1: the old 1 and 2 become 2 and 3 and the new entry takes 1.
        /// </summary>
        public object AddRelatedDashboard(string execid, string groupid, string kpiid, string dashboardid, int index)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                // validate user has valid permission to access data connection
                if (!this._auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, groupid))
                {
                    return "Permission denied.";
                }

                using (var session = this._store.OpenSession())
                {
                    // query all records that are in this index or higher
                    var rels = session.Query<OrderedRelatedDashboardsByKpi.Result, OrderedRelatedDashboardsByKpi>()
                        .Customize(x => x.WaitForNonStaleResultsAsOfNow())
                        .Where(x => x.KpiId == kpiid && x.Index >= index)
                        .ToArray();

                    // increment all the indexes in the dashboards
                    rels.Select(x => new
                    {
                        dashboard = x.DashboardId,
                        patch = new ScriptedPatchRequest
                        {
                            Script = @"_(this.RelatedKpis).forEach(function(kpi){
                                   if (kpi.KpiId == id && kpi.Index >= index){
                                      kpi.Index++;
                                   };
                                });",

                            Values = new Dictionary<string, object>
                            {
                                {"index", index},
                                {"id", kpiid}
                            }
                        }
                    }).ToList()
                    .ForEach(x =>
                    {
                        // Each patch is sent immediately to its dashboard; the result list comes
                        // from the index as of this call.
                        session.Advanced.DocumentStore.DatabaseCommands.Patch(
                            x.dashboard,
                            x.patch);
                    });

                    // add the new kpi
                    session.Load<Dashboard>(dashboardid)
                        .RelatedKpis.Add(new RelatedKpi
                        {
                            Index = index,
                            KpiId = kpiid
                        });

                    // save changes
                    session.SaveChanges(); 
                }

                // Null signals success once the new entry has been saved.
                return null;
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
        }

        /// <summary>
        /// Removes a KPI from one dashboard and closes the gap in its Index order. The dashboard is
        /// saved first, then the remaining entries at the removed Index or higher are each shifted
        /// down by one. Example: 0, 1, 2 and 3, remove 1: the old 2 and 3 become 1 and 2.
        /// </summary>
        public object RemoveRelatedDashboard(string execid, string groupid, string kpiid, string dashboardid)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                // validate user has valid permission to access data connection
                if (!this._auth.IsAllowed(execid, DataConnection.Operation.ModifyDataConnection, groupid))
                {
                    return "Permission denied.";
                }

                using (var session = this._store.OpenSession())
                {
                    // load the kpi, find the kpi in the related and index in dashboard
                    var dashboard = session.Load<Dashboard>(dashboardid);
                    // SingleOrDefault throws if the dashboard lists this KPI more than once, and
                    // the error result is returned.
                    var related = dashboard.RelatedKpis.Where(x => x.KpiId == kpiid).SingleOrDefault();

                    // if DNE, just get out
                    if (related == null)
                    {
                        // A dashboard that does not list the KPI is treated as success and nothing
                        // is changed.
                        return null;
                    }

                    // save the index
                    var index = related.Index;

                    // remove the related object
                    dashboard.RelatedKpis = dashboard.RelatedKpis.Where(x => x.KpiId != kpiid).ToList();

                    // save changes
                    session.SaveChanges();

                    // query all remaining records that are in this index or higher
                    var rels = session.Query<OrderedRelatedDashboardsByKpi.Result, OrderedRelatedDashboardsByKpi>()
                        .Customize(x => x.WaitForNonStaleResultsAsOfNow())
                        .Where(x => x.KpiId == kpiid && x.Index >= index)
                        .ToArray();


                    // decrement all the indexes in the dashboards
                    rels.Select(x => new
                    {
                        dashboard = x.DashboardId,
                        patch = new ScriptedPatchRequest
                        {
                            Script = @"_(this.RelatedKpis).forEach(function(kpi){
                                   if (kpi.KpiId == id && kpi.Index >= index){
                                      kpi.Index--;
                                   };
                                });",

                            Values = new Dictionary<string, object>
                            {
                                {"index", index},
                                {"id", kpiid}
                            }
                        }
                    }).ToList()
                    .ForEach(x => 
                    {
                        // The save above removed the entry before this query ran, so only the
                        // remaining entries are decremented.
                        session.Advanced.DocumentStore.DatabaseCommands.Patch(
                            x.dashboard, 
                            x.patch); 
                    });
                }

                // Null signals success after all decrement patches were sent.
                return null;
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
        }
    }
}
