/*
 * Keeps the dashboard groups of each hub in the RavenDB store and turns caller requests into
 * loads, saves and permission changes, checking every request against the authorization service
 * first. Write methods return null on success and a message string on refusal or error. Load and
 * Create return either a mapped DTO or that message. Each group carries an Index giving its place
 * in the hub. Create appends at the current group count, and ChangeIndex and Reindex rewrite the
 * Index of every group to its position, so the hub stays numbered 0..n-1. A stopwatch shared by
 * all calls times each operation for the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Indexes;
using Velrania.Server.Core.Transformers;
using NLog;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Linq;
using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core.Services
{
    public class DashboardGroupService : IDashboardGroupService
    {
        private readonly IDocumentStore _store;
        private readonly IAuthorizationService _auth;
        private readonly IUserService _users;
        private readonly IMappingEngine _mapper;
        /// <summary>
        /// Started once in the constructor and never reset. Each method reads Elapsed at entry and
        /// again at exit, and logs the difference.
        /// </summary>
        private readonly Stopwatch _watch;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public DashboardGroupService(IDocumentStore store, IUserService users, IAuthorizationService auth, IMappingEngine mapper)
        {
            _store = store;
            _auth = auth;
            _users = users;
            _mapper = mapper;
            _watch = new Stopwatch();
            _watch.Start();
        }

        /// <summary>
        /// Returns object because the result is either the mapped DashboardGroupDto or a message
        /// string, so callers must check the runtime type.
        /// </summary>
        public object Load(string execid, string groupid)
        {
            try
            {
                var st = _watch.Elapsed;

                if (!_auth.IsAllowed(execid, DashboardGroup.Operation.AccessDashboardGroup, groupid))
                {
                    return "Permission denied.";
                }

                DashboardGroup dashboardgroup;
                using (var session = _store.OpenSession())
                {
                    dashboardgroup = session.Load<DashboardGroup>(groupid);
                }

                _logger.Elapsed("Load", st, _watch.Elapsed);
                _logger.Debug("Loaded {0}.", groupid);

                return _mapper.Map<DashboardGroup, DashboardGroupDto>(dashboardgroup);
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        public string Update(string execid, string groupid, DashboardGroupDto update)
        {
            try
            {
                var st = _watch.Elapsed;

                if (!_auth.IsAllowed(execid, DashboardGroup.Operation.UpdateDashboardGroup, groupid))
                {
                    return "Permission denied.";
                }

                // Colons are refused because ResolveName builds the unique key as hubid + ":" +
                // name, and a colon inside the name would make that key ambiguous. A null Name
                // throws here and comes back as the logged error string.
                if (update.Name.Contains(":"))
                {
                    return "Invalid character in Name.";
                }

                using (var session = _store.OpenSession())
                {
                    var dashboardgroup = session.Load<DashboardGroup>(groupid);
                    // Maps onto the instance the session loaded, so the session still tracks it
                    // and SaveChanges writes the changed fields.
                    dashboardgroup = _mapper.Map(update, dashboardgroup);

                    // Refreshes derived values from the newly mapped fields before the single
                    // save.
                    dashboardgroup.UpdateConstraints();
                    dashboardgroup.UpdateAuthorizationPath();

                    session.SaveChanges();
                }

                _logger.Elapsed("Update", st, _watch.Elapsed);
                _logger.Info("Updated {0}.", groupid);
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }

            return null;
        }

        /// <summary>
        /// The new group is placed last: GetHighIndex runs before the store, so a hub with 3 groups
        /// gives the new one Index 3.
        /// </summary>
        public object Create(string execid, string hubid, DashboardGroupDto group)
        {
            var st = _watch.Elapsed;
            _logger.Debug("Creating {0}.", group.Name);

            try
            {
                if (!_auth.IsAllowed(execid, Hub.Operation.CrudDashboardGroup, hubid))
                {
                    return "Permission denied.";
                }

                if (group.Name.Contains(":"))
                {
                    return "Invalid character in Name.";
                }

                var dashboardgroup = _mapper.Map<DashboardGroupDto, DashboardGroup>(group);
                dashboardgroup.HubId = hubid;
                dashboardgroup.Index = GetHighIndex(hubid);
                dashboardgroup.UpdateConstraints();

                using (var session = _store.OpenSession())
                {
                    // The first save persists the group under its Id before that Id is linked to
                    // the hub. The authorization path is set only after this save, and the second
                    // SaveChanges writes it.
                    session.Store(dashboardgroup);
                    session.SaveChanges();
                    session.Advanced.AddCascadingChildDocuments(session.Load<Hub>(hubid), dashboardgroup.Id);

                    // GetGroupsInHub keeps only groups whose AuthorizationPath starts with "/" +
                    // hubid + "/", so a group without this path would not be listed in its hub.
                    dashboardgroup.UpdateAuthorizationPath();
                    session.SaveChanges();
                }

                // Roles and security are applied after both saves, once the group exists in the
                // store with its path.
                _auth.CreateRoles(dashboardgroup);
                _auth.ApplySecurity(dashboardgroup);

                _logger.Info("Created {0}.", group.Name);
                _logger.Elapsed("Create", st, _watch.Elapsed);
                return _mapper.Map<DashboardGroup, DashboardGroupDto>(dashboardgroup);
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        public string Delete(string execid, string groupid)
        {
            var st = _watch.Elapsed;
            _logger.Debug("Deleting {0}.", groupid);

            try
            {
                if (!_auth.IsAllowed(execid, DashboardGroup.Operation.DeleteDashboardGroup, groupid))
                {
                    return "Permission denied.";
                }

                string hubid;
                using (var session = _store.OpenSession())
                {
                    var group = session.Load<DashboardGroup>(groupid);
                    // The hub id is read before the delete because the document is gone afterwards
                    // and Reindex needs it.
                    hubid = group.HubId;
                    session.Delete(group);

                    session.SaveChanges();
                }

                // Closes the gap left in the numbering. With indices 0,1,2,3 and the group at 1
                // deleted, the rest become 0,1,2.
                Reindex(hubid);

                _logger.Info("Deleted {0}.", groupid);
                _logger.Elapsed("Delete", st, _watch.Elapsed);
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Returns null when the caller lacks hub access, but an empty sequence when the caller has
        /// no group-access paths, so the two cases can be told apart. Set wait to true to wait for
        /// results that reflect recent writes.
        /// </summary>
        public IEnumerable<DashboardGroupDto> GetGroupsInHub(string execid, string hubid, bool wait = false)
        {
            var st = _watch.Elapsed;

            if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
            {
                return null;
            }

            var groups = _auth
                .GetSecurePaths(execid, DashboardGroup.Operation.AccessDashboardGroup.ToString(), false);

            IEnumerable<DashboardGroupDto> reslist = Enumerable.Empty<DashboardGroupDto>();
            if (groups.Count() > 0)
            {
                // The trailing slash keeps groups of another hub whose id merely begins with this
                // hubid out of the result.
                var parentpath = "/" + hubid + "/";
                reslist = _auth
                    .GetSecureItems<DashboardGroupDto, DashboardGroupTransformer>(
                        groups
                        , "DashboardGroups"
                        , x => x.AuthorizationPath.StartsWith(parentpath)
                        , skip: 0
                        , take: Int32.MaxValue
                        , wait: wait)
                    .OrderBy(x => x.Index);
            }

            _logger.Elapsed("GetGroupsInHub", st, _watch.Elapsed);
            return reslist;
        }

        public string ResolveName(string execid, string groupname, string hubid)
        {
            if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
            {
                return "Permission denied.";
            }

            DashboardGroup group;
            using (var session = _store.OpenSession())
            {
                // The key is hub id, colon and group name; for hub "hubs/7" and name "Sales" it is
                // "hubs/7:Sales". A missing group yields null.
                group = session.LoadByUniqueConstraint<DashboardGroup>(x => x.UniqueId, hubid + ":" + groupname);
            }

            if (group != null)
            {
                return group.Id;
            }

            return null;
        }

        /// <summary>
        /// Rejects the call unless the caller may reindex the group's hub.
        /// </summary>
        public string ChangeIndex(string execid, string groupid, int index)
        {
            try
            {
                var st = _watch.Elapsed;

                using (var session = _store.OpenSession())
                {
                    var group = session.Load<DashboardGroup>(groupid);

                    if (!_auth.IsAllowed(execid, Hub.Operation.ReindexDashboardGroups, group.HubId))
                    {
                        return "Permission denied.";
                    }

                    // Every group of the hub is renumbered, read as "user/1" as Reindex does, so
                    // groups the caller cannot see keep distinct indices.
                    var groups = GetGroupsInHub("user/1", group.HubId);
                    string.Join(" ", groups.Select(x => x.Id));

                    var changed = groups.Single(x => x.Id == groupid);
                    // Example: groups A(0), B(1), C(2), moving C to index 0. The pending list is
                    // [A,B]; inserting gives [C,A,B], so the patches set C=0, A=1 and B=2.
                    var pending = groups.Where(x => x.Id != groupid).ToList();
                    // The index must lie between 0 and the number of other groups. Outside that
                    // range Insert throws, and the exception comes back as the error string.
                    pending.Insert(index, changed);

                    // Each patch runs the script with its own values, so "index" is the item's
                    // position i in the reordered list.
                    var patches = pending.Select((x, i) => new ScriptedPatchRequest { Script = "this.Index = index;", Values = { { "id", x.Id }, { "index", i } } });
                    foreach (var js in patches)
                    {
                        // Each patch is applied to the single document matched by its id. The
                        // final true lets the command run on stale index results.
                        session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                            "Raven/DocumentsByEntityName", new IndexQuery() { Query = "__document_id: " + js.Values["id"] }, js, true);
                    }
                }

                _logger.Elapsed("ChangeIndex", st, _watch.Elapsed);
                _logger.Info("Changed index of {0} to {1}.", groupid, index);
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }

            return null;
        }

        public string SetAccess(string execid, string dashboardgroupid, string userorusergroupid, bool allowaccess)
        {
            if (!_auth.IsAllowed(execid, DashboardGroup.Operation.UpdateDashboardGroup, dashboardgroupid))
            {
                return "Permission denied.";
            }

            // The literal "user/1" is refused here, and Reindex uses that same id as its caller.
            if (userorusergroupid == "user/1")
            {
                return "Cannot set access for admin.";
            }

            try
            {
                // Both the group grant and the dashboard grant are recorded under the same path,
                // group id + "/" + user or user-group id, for example "dashboardgroup/4/user/9".
                Func<string> getAuthPath = () => dashboardgroupid + "/" + userorusergroupid;
                var hubid = string.Empty;

                using (var session = _store.OpenSession())
                {
                    hubid = session.Load<DashboardGroup>(dashboardgroupid).HubId;
                }

                // Ids not starting with "user/" are treated as user groups. "usergroup/..." does
                // not match, because the character after "user" is "g".
                if (userorusergroupid.StartsWith("user/"))
                {
                    if (allowaccess)
                    {
                        _auth.GrantOperationToUser<DashboardGroup>(dashboardgroupid, new Enum[] { DashboardGroup.Operation.AccessDashboardGroup }, userorusergroupid, getAuthPath());
                        // A second grant covers the dashboards. It gives AccessDashboard across
                        // hub, group and "dashboard/", so the member can open the group's
                        // dashboards as well as see the group.
                        _auth.GrantOperation(Dashboard.Operation.AccessDashboard, userorusergroupid, new[] { hubid, dashboardgroupid, "dashboard/" }, getAuthPath());
                    }
                    else
                    {
                        _auth.RevokeOperationFromUser<DashboardGroup>(dashboardgroupid, new Enum[] { DashboardGroup.Operation.AccessDashboardGroup }, userorusergroupid, getAuthPath());
                        _auth.RevokeOperation(Dashboard.Operation.AccessDashboard, userorusergroupid, new[] { hubid, dashboardgroupid, "dashboard/" }, getAuthPath());
                    }
                }
                else
                {
                    if (UserGroup.IsEveryoneGroup(userorusergroupid))
                    {
                        // The Everyone group is replaced by the hub's Member security group. The
                        // text after the "usergroup/" prefix is passed to GetSecurityGroupId.
                        userorusergroupid = _auth.GetSecurityGroupId<Hub>(userorusergroupid.Remove(0, "usergroup/".Length), Hub.Role.Member);
                    }

                    if (allowaccess)
                    {
                        _auth.GrantOperationToUserGroup<DashboardGroup>(dashboardgroupid, new Enum[] { DashboardGroup.Operation.AccessDashboardGroup }, userorusergroupid, getAuthPath());
                        _auth.GrantOperation(Dashboard.Operation.AccessDashboard, userorusergroupid, new[] { hubid, dashboardgroupid, "dashboard/" }, getAuthPath());
                    }
                    else
                    {
                        _auth.RevokeOperationFromUserGroup<DashboardGroup>(dashboardgroupid, new Enum[] { DashboardGroup.Operation.AccessDashboardGroup }, userorusergroupid, getAuthPath());
                        _auth.RevokeOperation(Dashboard.Operation.AccessDashboard, userorusergroupid, new[] { hubid, dashboardgroupid, "dashboard/" }, getAuthPath());
                    }
                }
                _logger.Info("Set access of {0} to {1}.", dashboardgroupid, allowaccess);
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Counts this hub's groups through the ItemCounts index and waits for non-stale results,
        /// so a group created just before is counted. With no entry for the hub the result is 0.
        /// </summary>
        private int GetHighIndex(string hubid)
        {
            using (var session = _store.OpenSession())
            {
                var res = session.Query<ItemCounts.Result, ItemCounts>().Customize(x => x.WaitForNonStaleResultsAsOfNow()).SingleOrDefault(x => x.Parent == hubid && x.Item == "dashboardgroups_in_hub");

                return (res == null) ? 0 : res.Count;
            }
        }

        private void Reindex(string hubid)
        {
            using (var session = _store.OpenSession())
            {
                // Runs as "user/1" and with wait set to true, so the list is read after the
                // deletion has been indexed.
                var groups = GetGroupsInHub("user/1", hubid, true);
                if (groups.Count() == 0)
                {
                    return;
                }

                string.Join(" ", groups.Select(x => x.Id));
                // Example: remaining groups ordered 0,2,3 become 0,1,2, because each takes its
                // position in the Index-sorted list.
                var patches = groups.Select((x, i) => new ScriptedPatchRequest { Script = "this.Index = index;", Values = { { "id", x.Id }, { "index", i } } });
                foreach (var js in patches)
                {
                    session.Advanced.DocumentStore.DatabaseCommands.UpdateByIndex(
                        "Raven/DocumentsByEntityName", new IndexQuery() { Query = "__document_id: " + js.Values["id"] }, js, true);
                }
            }
        }
    }
}
