/*
 * Records hub, dashboard and KPI events and comments as Activity documents in RavenDB, and later
 * returns the ones a user may see. Every write maps an incoming DTO to an Activity with the
 * injected mapper, fills in author and authorization fields, stores it, calls
 * UpdateAuthorizationPath, and saves again. Reads pass through the authorization service three
 * times. First it finds the user's hubs, then the entities visible in the requested context, then
 * the activities under those entities' paths. Each public method returns an untyped object: a DTO,
 * a refusal string, null, or the result of ExceptionAsError.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AutoMapper;

using Raven.Client;
using Raven.Client.Indexes;
using Raven.Client.Linq;

using NLog;

using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Transformers;
using Velrania.Server.Indexes;

namespace Velrania.Server.Core.Services
{
    /// <summary>
    /// Stateless apart from the stopwatch, so one instance can serve many calls; each method opens
    /// and disposes its own RavenDB session.
    /// </summary>
    public class ActivityService : IActivityService
    {
        private readonly IDocumentStore _store;
        private readonly IAuthorizationService _auth;
        private readonly IUserService _users;
        private readonly IMappingEngine _mapper;
        /// <summary>
        /// Started once in the constructor and never reset; methods read Elapsed at entry and exit
        /// and log the difference as their duration.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _watch;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        // ------------------------------------------------------------------

        public ActivityService(IDocumentStore store, IAuthorizationService auth, IUserService users, IMappingEngine mapper)
        {
            _store = store;
            _auth = auth;
            _users = users;
            _mapper = mapper;
            _watch = new System.Diagnostics.Stopwatch();
            _watch.Start();
        }

        // ------------------------------------------------------------------

        public object AddActivity<T>(string execid, object entity, string type, string hubid)
        {
            var started = _watch.Elapsed; try
            {
                _logger.Debug("Adding activity.");
                // set properties
                var activity = _mapper.Map<T, Activity>((T)entity);
                // The hub id stands in as the entity for a delete, since the deleted entity no
                // longer exists; the type branches below may override it with the DTO's own hub
                // id.
                if (type == "delete")
                {
                    activity.EntityId = hubid;
                }
                activity.Type = type;
                activity.AuthorId = execid;
                activity.HubId = hubid;
                // Exec must load as a UserDto, or the dereference throws and the catch block ends
                // the call; the display name falls back to Username when Name is null.
                var exec = _users.Load(execid, execid) as UserDto; activity.AuthorName = exec.Name ?? exec.Username;
                // Only these three DTO types carry an AuthorizationPath, so for any other T the
                // activity keeps whatever the mapper set.
                if (entity is DashboardDto)
                {
                    if (activity.Type == "delete")
                    {
                        activity.EntityId = (entity as DashboardDto).HubId;
                    }
                    activity.EntityAuthorizationPath = (entity as DashboardDto).AuthorizationPath;
                }
                else if (entity is HubDto)
                {
                    if (activity.Type == "delete")
                    {
                        activity.EntityId = (entity as HubDto).Id;
                    }
                    activity.EntityAuthorizationPath = (entity as HubDto).AuthorizationPath;
                }
                else if (entity is KpiDto)
                {
                    if (activity.Type == "delete")
                    {
                        activity.EntityId = (entity as KpiDto).HubId;
                    }
                    activity.EntityAuthorizationPath = (entity as KpiDto).AuthorizationPath;
                }
                // save Activity
                using (var session = _store.OpenSession())
                {
                    // Stores and saves first, then calls UpdateAuthorizationPath on the stored
                    // activity and saves again, so the updated path is persisted in the same
                    // session.
                    session.Store(activity);
                    session.SaveChanges();
                    activity.UpdateAuthorizationPath();
                    session.SaveChanges();
                }
                var dto = _mapper.Map<Activity, ActivityDto>(activity);
                // Logged events are marked read-only; only comments are ever returned as editable.
                dto.ReadOnly = true;
                _logger.Info("Added activity.");
                _logger.Elapsed("AddActivity", started, _watch.Elapsed);
                return dto;
            }
            catch (Exception ex) { return _logger.ExceptionAsError(ex); }
        }
        /// <summary>
        /// Picks the generic overload from the runtime type, testing dashboard, then KPI, then hub;
        /// any other object, including null, gets null back without any permission check.
        /// </summary>
        public object AddComment(string execid, object entity, string comment)
        {
            if (entity is DashboardDto) return AddComment<DashboardDto>(execid, entity, comment);
            else if (entity is KpiDto) return AddComment<KpiDto>(execid, entity, comment);
            else if (entity is HubDto) return AddComment<HubDto>(execid, entity, comment);
            else return null;
        }
        /// <summary>
        /// Passes two permission checks per entity type before mapping, and returns the plain
        /// string "Permission denied." on the first failure, so callers must test the result's
        /// type.
        /// </summary>
        public object AddComment<T>(string execid, object entity, string comment)
        {
            var started = _watch.Elapsed; try
            {
                _logger.Debug("Adding comment.");
                // check permissions 
                if (entity is KpiDto)
                {
                    // A KPI comment needs access to the KPI's data connection (GroupId) as well as
                    // ManageActivity on the KPI's hub.
                    var group = (entity as KpiDto).GroupId;
                    if (!_auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, group)) return "Permission denied.";
                    var hub = (entity as KpiDto).HubId;
                    if (!_auth.IsAllowed(execid, Hub.Operation.ManageActivity, hub)) return "Permission denied.";
                }
                else if (entity is DashboardDto)
                {
                    var dashboard = (entity as DashboardDto).Id;
                    if (!_auth.IsAllowed(execid, Dashboard.Operation.AccessDashboard, dashboard)) return "Permission denied.";
                    var hub = (entity as DashboardDto).HubId;
                    if (!_auth.IsAllowed(execid, Hub.Operation.ManageActivity, hub)) return "Permission denied.";
                }
                else if (entity is HubDto)
                {
                    var hub = (entity as HubDto).Id;
                    if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hub)) return "Permission denied.";
                    if (!_auth.IsAllowed(execid, Hub.Operation.ManageActivity, hub)) return "Permission denied.";
                }
                // set properties
                var activity = _mapper.Map<T, Activity>((T)entity);
                // Type is fixed to "comment" here, which is also the only type EditComment and
                // DeleteActivity accept.
                activity.Type = "comment";
                activity.AuthorId = execid;
                activity.Text = comment;
                var exec = _users.Load(execid, execid) as UserDto; activity.AuthorName = exec.Name ?? exec.Username;
                // open session
                using (var session = _store.OpenSession())
                {
                    // The hub id is filled in inside the session because a KPI's hub is read from
                    // its stored data connection, not taken from the DTO.
                    if (entity is DashboardDto)
                    {
                        activity.HubId = (entity as DashboardDto).HubId;
                        if (activity.Type == "delete")
                        {
                            activity.EntityId = (entity as DashboardDto).HubId;
                        }
                        activity.EntityAuthorizationPath = (entity as DashboardDto).AuthorizationPath;
                    }
                    else if (entity is HubDto)
                    {
                        activity.HubId = (entity as HubDto).Id;
                        if (activity.Type == "delete")
                        {
                            activity.EntityId = (entity as HubDto).Id;
                        }
                        activity.EntityAuthorizationPath = (entity as HubDto).AuthorizationPath;
                    }
                    else if (entity is KpiDto)
                    {
                        // Saves the KPI's current values with the comment, so the comment later
                        // shows the numbers that were current when it was written; a null
                        // CurrentValues starts an empty dictionary.
                        activity.State = (entity as KpiDto).CurrentValues ?? new Dictionary<string, string>();
                        // If the GroupId does not load, gr is null and the next line throws into
                        // the catch block.
                        var gr = session.Load<DataConnection>((entity as KpiDto).GroupId);
                        activity.HubId = gr.HubId;
                        var culture = gr.Culture;
                        // Adds or overwrites, so State ends with exactly one Culture entry, taken
                        // from the data connection.
                        if (!activity.State.Keys.Any(x => x == "Culture")) activity.State.Add("Culture", culture);
                        else activity.State["Culture"] = culture;
                        // Properties must contain a ValueFormat key; a KPI without one throws here
                        // and ends in the catch block.
                        if (!activity.State.Keys.Any(x => x == "ValueFormat")) activity.State.Add("ValueFormat", (entity as KpiDto).Properties["ValueFormat"]);
                        else activity.State["ValueFormat"] = (entity as KpiDto).Properties["ValueFormat"];
                        if (activity.Type == "delete")
                        {
                            activity.EntityId = (entity as KpiDto).HubId;
                        }
                        activity.EntityAuthorizationPath = (entity as KpiDto).AuthorizationPath;
                    }
                    // save Activity
                    session.Store(activity);
                    // Same order as in AddActivity: save, update the authorization path, save
                    // again.
                    session.SaveChanges();
                    activity.UpdateAuthorizationPath();
                    session.SaveChanges();
                }
                _logger.Info("Added comment.");
                _logger.Elapsed("AddComment", started, _watch.Elapsed);
                var dto = _mapper.Map<Activity, ActivityDto>(activity);
                dto.ReadOnly = false;  // the creator can edit/delete
                return dto;
            }
            catch (Exception ex) { return _logger.ExceptionAsError(ex); }
        }

        /// <summary>
        /// Changes only the Text of an existing comment; any other activity type is refused with a
        /// string.
        /// </summary>
        public object EditComment(string execid, string id, string comment)
        {
            var started = _watch.Elapsed; try
            {
                _logger.Debug("Editing comment {0}.", id);
                // update
                Activity activity;
                using (var session = _store.OpenSession())
                {
                    // Loading inside the session lets the later SaveChanges persist the changed
                    // Text without another Store call.
                    activity = session.Load<Activity>(id);
                    if (activity != null)
                    {
                        if (!_auth.IsAllowed(execid, Hub.Operation.ManageActivity, activity.HubId)) return "Permission denied.";
                        // Besides ManageActivity on the comment's hub, the caller must be its
                        // author or the fixed id user/1.
                        if (activity.Type == "comment" && (activity.AuthorId == execid || execid == "user/1"))
                        {
                            activity.Text = comment;
                            session.SaveChanges();
                        }
                        else return "Cannot edit this activity.";
                    }
                }
                if (activity == null) return null;
                _logger.Info("Edited comment.");
                _logger.Elapsed("EditComment", started, _watch.Elapsed);
                var dto = _mapper.Map<Activity, ActivityDto>(activity);
                dto.ReadOnly = false;
                return dto;
            }
            catch (Exception ex) { return _logger.ExceptionAsError(ex); }
        }

        /// <summary>
        /// Max bounds the number of activities returned; before and after bound the Tag range and
        /// may each be null.
        /// </summary>
        public object GetActivities(string execid, string entityid, DateTime? before, DateTime? after, int max, bool wait = false)
        {
            // Looks up the caller's secure paths for the ReadActivity and ManageActivity
            // operations together; an empty result ends the call with an empty array.
            var secureitems = _auth.GetSecurePaths(execid, "ReadActivity ManageActivity", false);
            if (secureitems.Count() == 0) return new ActivityDto[0];
            // to gather hubids for my read activity
            var myr = secureitems.Where(x => x.Operation == "ReadActivity");
            // Hubs reachable through ReadActivity; the ManageActivity list, hubim, is kept
            // separately because it later decides which comments are editable.
            string[] hubir = new string[0];
            if (myr != null && myr.Count() > 0)
            {
                hubir = _auth.GetSecureItems(myr, "Hubs")
                             .Select(x => x.EntityId).ToArray();
            }
            // to gather hubids for my manageactivity
            var mym = secureitems.Where(x => x.Operation == "ManageActivity");
            string[] hubim = new string[0];
            if (mym != null && mym.Count() > 0)
            {
                hubim = _auth.GetSecureItems(mym, "Hubs")
                             .Select(x => x.EntityId).ToArray();
            }
            // all my hubs
            var hubids = hubir.Union(hubim).ToArray();
            // The union drops duplicates, so a hub granted both operations counts once.
            if (hubids.Length == 0) return new Activity[0];
            // define input type
            var context = entityid == null ? "server" : entityid.StartsWith("hub/") ? "hub" : entityid.StartsWith("kpi/") ? "kpi" : "dashboard";
            // define operations and output types
            var operations = new List<string>();
            var outputs = new List<string>();
            // Context comes from the id prefix: null is server, "hub/" is hub, "kpi/" is kpi, and
            // anything else is a dashboard. A KPI id such as "kpi/5" asks only AccessKpi for Kpis;
            // a hub id or null asks all three operations; a dashboard id asks only
            // AccessDashboard.
            if (context.In(new[] { "server", "hub", "kpi" }))
            {
                operations.Add("AccessKpi");
                outputs.Add("Kpis");
            }
            if (context.In(new[] { "server", "hub", "dashboard" }))
            {
                operations.Add("AccessDashboard");
                outputs.Add("Dashboards");
            }
            if (context.In(new[] { "server", "hub" }))
            {
                operations.Add("AccessHub");
                outputs.Add("Hubs");
            }
            // check if can do at least one of these
            var securepaths = _auth.GetSecurePaths(execid, operations, false);
            // Users who can access none of these entity kinds see nothing, even with activity
            // rights.
            if (securepaths.Count() == 0) return new ActivityDto[0];
            // get secureitems from context entity
            IEnumerable<SecureItemsLookup.Result> secureitems2;
            // A KPI is matched by EntityId and a dashboard by Tag; the hub case matches every
            // entity whose path lies under the hub.
            if (context == "kpi") secureitems2 = _auth.GetSecureItems(securepaths, outputs, x => x.EntityId == entityid);
            else if (context == "dashboard") secureitems2 = _auth.GetSecureItems(securepaths, outputs, x => x.Tag == entityid);
            else if (context == "hub")
            {
                // For "hub/3" the path "/hub/3" selects the hub itself and the prefix "/hub/3/"
                // every KPI or dashboard path beneath it, but not those of hub/30.
                var id = "/" + entityid;
                var below = id + "/";
                secureitems2 = _auth.GetSecureItems(securepaths, outputs, x => x.AuthorizationPath == id || x.AuthorizationPath.StartsWith(below));
            }
            else secureitems2 = _auth.GetSecureItems(securepaths, outputs);
            if (secureitems2.Count() == 0) return new ActivityDto[0];
            // activity paths below the visible entities
            var securepaths2 = secureitems2.Select(x => new SecurePathLookup.Result { Path = x.AuthorizationPath + "/activity/*" })
                                           .ToArray();
            IEnumerable<ActivityDto> qresult = null;
            // get results ordered by tag
            if (before != null || after != null)
            {
                // A missing bound becomes "*", making the range open on that side; bounds given
                // use the round-trip "o" format to match the stored Tag.
                var query = string.Format(@"Tag: [{0} TO {1}]", after == null ? "*" : after.Value.ToString("o"),
                                                               before == null ? "*" : before.Value.ToString("o"));
                // Both branches sort by Tag and take the first max results from offset 0; only
                // this one adds the Tag range query.
                qresult = _auth.GetSecureItems<ActivityDto, ActivityTransformer>(securepaths2, "Activities", null, x => x.Tag, query, null, x => x.Tag, 0, max);
            }
            else qresult = _auth.GetSecureItems<ActivityDto, ActivityTransformer>(securepaths2, "Activities", null, null,    null,  null, x => x.Tag, 0, max);
            // An empty result returns a fresh empty array rather than the query result itself.
            if (qresult.Count() == 0) return new ActivityDto[0];
            // fill in custom props
            var comments = qresult.Where(x => x.Type == "comment").ToArray();
            // Only comments may become editable; every other activity keeps the ReadOnly value the
            // transformer gave it.
            foreach (var comment in comments)
            {
                // The fixed id user/1 may edit any comment; others only their own comments in hubs
                // where they hold ManageActivity.
                if (execid == "user/1") comment.ReadOnly = false;
                else if (hubim.Contains(comment.HubId) && comment.AuthorId == execid) comment.ReadOnly = false;
            }
            return qresult;
        }

        /// <summary>
        /// Applies the same rules as EditComment: ManageActivity on the hub, type "comment", and
        /// the author or user/1.
        /// </summary>
        public object DeleteActivity(string execid, string id)
        {
            var started = _watch.Elapsed; try
            {
                _logger.Debug("Deleting activity {0}.", id);
                using (var session = _store.OpenSession())
                {
                    // An id that does not load skips all checks and falls through to the success
                    // path.
                    var activity = session.Load<Activity>(id);
                    if (activity != null)
                    {
                        if (!_auth.IsAllowed(execid, Hub.Operation.ManageActivity, activity.HubId)) return "Permission denied.";
                        if (activity.Type == "comment" && (activity.AuthorId == execid || execid == "user/1"))
                        {
                            session.Delete(activity);
                            session.SaveChanges();
                        }
                        else return "Cannot delete this activity.";
                    }
                }
                _logger.Info("Deleted activity.");
                _logger.Elapsed("DeleteActivity", started, _watch.Elapsed);
                // Null marks success; refusals come back as strings instead.
                return null;
            }
            catch (Exception ex) { return _logger.ExceptionAsError(ex); }
        }
    }
}
