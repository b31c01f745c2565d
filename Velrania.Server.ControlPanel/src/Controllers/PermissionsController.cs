/*
 * Builds the permissions page for one hub and answers the page's JSON requests that read and
 * change who may access each object. Index checks that the caller may manage the hub and then
 * gathers the hub's dashboard groups, dashboards, data folders, KPI groups, activity data and a
 * first page of user groups into one model. Members and user groups are then fetched one page at a
 * time through GetUsersForId and GetUserGroupsForId, each marked against one object's explicit
 * permissions. SetAccessForId and SetActivityForHub write changes through the service that owns
 * the object. Every action takes the caller's id from a CustomIdentity and passes it first to each
 * service call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Core;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.ControlPanel.Controllers
{
    /// <summary>
    /// The filter on the class applies to every action, so each one assumes the current identity
    /// can be cast to CustomIdentity.
    /// </summary>
    [VelraniaAuthorize]
    public class PermissionsController : Controller
    {
        private readonly IUserService _users;
        private readonly IDashboardService _dashs;
        private readonly IDashboardGroupService _dashgroups;
        private readonly IAuthorizationService _auth;
        private readonly IHubService _hubs;
        private readonly AutoMapper.IMappingEngine _mapper;
        private readonly IDataService _dataService;
        private readonly IKpiService _kpi;

        /// <summary>
        /// The dependencies are stored once here, and the actions below share them for each request
        /// the controller handles.
        /// </summary>
        public PermissionsController(IUserService users, IDashboardService dashs,
            IDashboardGroupService dashgroups, IAuthorizationService auth,
            IHubService hubs, AutoMapper.IMappingEngine mapper,
            IDataService dataService, IKpiService kpi)
        {
            _users = users;
            _dashs = dashs;
            _dashgroups = dashgroups;
            _kpi = kpi;
            _auth = auth;
            _hubs = hubs;
            _mapper = mapper;
            _dataService = dataService;
        }

        /// <summary>
        /// TempData is kept in a cookie tied to the caller's id. If building that provider throws,
        /// the default provider is used instead. For example, an identity that is not a
        /// CustomIdentity casts to null, and reading Id on it throws.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                return new CookieTempDataProvider(_mapper, _hubs,
                    (this.User.Identity as CustomIdentity).Id);
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }

        [HubEnforce]
        [HttpGet]
        public ActionResult Index(string id)
        {
            // The route id is given the hub prefix, so id "7" becomes "hub/7".
            var hubId = "hub/" + id;
            var userId = (this.User.Identity as CustomIdentity).Id;
            var isAdmin = userId == "user/1";

            // Only the caller whose id is "user/1" skips this check. Everyone else needs a
            // "HubIsOwner" TempData entry whose text converts to true. Peek reads the entry
            // without marking it for deletion, so it is still there on later requests.
            if (!isAdmin &&
                (TempData.Peek("HubIsOwner") == null ||
                !Convert.ToBoolean(TempData.Peek("HubIsOwner").ToString())))
            {
                // A caller who fails the check is sent back to the account page with the same
                // route id.
                return RedirectToAction("Index", "Account", new { id = id });
            }

            var model = new PermissionModel();
            // This size also limits the first page of user groups loaded below.
            model.PageSize = 10;

            // The list is flat, and each group is followed straight away by its own dashboards.
            // Two groups A and B give A, A's dashboards by Index, B, then B's dashboards.
            var groupsAndDashboards = new List<DashboardOrDashboardGroup>();
            var groups = _dashgroups.GetGroupsInHub(userId, hubId, false);
            foreach (var g in groups)
            {
                groupsAndDashboards.Add(new DashboardOrDashboardGroup()
                {
                    Id = g.Id,
                    IsDashboardGroup = true,
                    Name = g.Name
                });

                var dashs = _dashs.GetDashboardInfosInGroup(userId, g.Id)
                    .OrderBy(y => y.Index);

                foreach (var d in dashs)
                {
                    groupsAndDashboards.Add(new DashboardOrDashboardGroup()
                    {
                        Id = d.Id,
                        IsDashboardGroup = false,
                        Name = d.Name
                    });
                };
            }
            model.DashboardsAndDashboardGroups = groupsAndDashboards.ToArray();

            var dataSources = new List<DataSourceContainer>();
            // A null parent asks for the root of the data hierarchy. Any other result type leaves
            // FoldersAndDataSources unset.
            var browseResult = _dataService.Browse(userId, hubId, null, true);
            if (browseResult is Server.Indexes.DataHierarchy.Result)
            {
                var path = browseResult as Server.Indexes.DataHierarchy.Result;
                var depth = 0;


                // Root nodes start at depth 0, and the recursive walk adds 1 for each folder level
                // it goes down.
                model.FoldersAndDataSources =
                    ParseContainerChildren(
                    null,
                    path.Children,
                    hubId,
                    userId,
                    depth).ToArray();
            }

            var kpiGroups = new List<DataConnectionDto>();
            // A successful KPI browse returns a string array. Entries that ParseGroup rejects with
            // null are dropped.
            var kpiGroupResults = _kpi.Browse(userId, hubId, null, true);
            if (kpiGroupResults is string[])
            {
                foreach (var kpiRes in kpiGroupResults as string[])
                {
                    var kpiGroup = ParseGroup(kpiRes, hubId, null);
                    if (kpiGroup != null)
                    {
                        kpiGroups.Add(kpiGroup);
                    }
                }
            }
            // OrderBy is deferred, so the KPI groups are sorted when the view enumerates them.
            model.KPIGroups = kpiGroups.OrderBy(o => o.Index);

            // Activity comes from the caller's cookie. If it loads as null, the model keeps its
            // default value.
            var activity = CookieManager.LoadMyHubs(_mapper, _hubs, userId);
            if (activity != null)
            {
                model.Activity = activity;
            }

            // Every group on this first page is marked as allowed. The real per-object access is
            // computed by GetUserGroupsForId.
            var userGroups = _users.GetUserGroups(userId, hubId, model.PageSize, 0);
            model.UserGroups = userGroups.Select(o =>
                new PermissionGroup { AllowAccess = true, Id = o.Id, Name = o.Name }).ToArray();

            // The user list starts empty and is filled one page at a time by GetUsersForId.
            model.Users = new List<PermissionUser>().ToArray();
            return View(model);
        }

        /// <summary>
        /// The JSON result is an error message, an empty string when there is nothing to show, or a
        /// PermissionUsersInfo holding one page of users plus the total page count.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult GetUsersForId(string hubId, string objectId, string searchText,
            int pageIndex, int pageSize, bool isActivity)
        {
            // This guard stops pageSize from being a zero divisor in the page-count calculation
            // below.
            if (pageSize < 1)
                return Json("");

            var userId = (this.User.Identity as CustomIdentity).Id;
            // The service returns a string when it fails and a MemberDto array when it succeeds.
            var membersPage = _hubs.GetMembers(userId, hubId, pageSize, pageIndex, searchText);
            if (membersPage is string)
            {
                return Json("There was a problem retrieving the users. " + membersPage.ToString());
            }

            var members = (membersPage as MemberDto[]).ToList();

            // An empty page returns early, before the count and permission queries run.
            if (members.Count() < 1)
                return Json("");

            var permissionUsers = _mapper.Map<List<MemberDto>,
                List<RegisteredMember>>(members);

            // Inactive members get their registration token with the "token:" prefix removed, so
            // "token:abc" becomes "abc".
            foreach (var u in permissionUsers)
            {
                if (!u.IsActive)
                {
                    u.RegistrationToken = _users.GetRegistrationToken(userId, u.UserId).Replace("token:", "");
                }
            }

            var countObject = _hubs.GetMemberCount(userId, hubId, searchText);
            if (countObject is string)
            {
                return Json("There was a problem retrieving the number of users. " + countObject.ToString());
            }

            // The total is divided in decimal and rounded up. For example, 23 members with a page
            // size of 10 gives 2.3, which becomes 3 pages.
            int page_count = Convert.ToInt32(Math.Ceiling(Convert.ToDecimal(countObject) / pageSize));

            // In activity mode, each member gets one level from two explicit-permission lookups on
            // objectId. Manage rights beat read rights, and a member in neither set gets None. The
            // text is lowercased, for example "full".
            if (isActivity)
            {
                var accessRead = _auth.FilterByExplicitPermissions(
                    members.Select(x => x.UserId), objectId, Hub.Operation.ReadActivity);

                var accessFull = _auth.FilterByExplicitPermissions(
                    members.Select(x => x.UserId), objectId, Hub.Operation.ManageActivity);

                var result = new PermissionUsersInfo()
                {
                    Users = permissionUsers.Select(x => new PermissionUser
                    {
                        AccessLevel = (accessFull.Contains(x.UserId)
                            ? Hub.ActivityAccess.Full.ToString() : accessRead.Contains(x.UserId)
                            ? Hub.ActivityAccess.Read.ToString() : Hub.ActivityAccess.None.ToString()).ToLower(),
                        Name = x.Name,
                        UserId = x.UserId,
                        Username = x.Username,
                        RegistrationToken = x.RegistrationToken,
                        Email = x.Email,
                        IsActive = x.IsActive,
                        IsPrimary = x.IsPrimary,
                        IsPublisher = x.IsPublisher
                    }).ToArray(),
                    PageCount = page_count
                };

                return Json(result);
            }
            else
            {
                // The objectId prefix decides which read operation is checked. Ids that are
                // neither "dashboardgroup/" nor "dashboard/" are checked as data connections.
                var accesses = objectId.StartsWith("dashboardgroup/") ?
                                _auth.FilterByExplicitPermissions(
                                    members.Select(x => x.UserId), objectId, DashboardGroup.Operation.AccessDashboardGroup) :
                            objectId.StartsWith("dashboard/") ?
                                _auth.FilterByExplicitPermissions(
                                    members.Select(x => x.UserId), objectId, Dashboard.Operation.AccessDashboard) :
                                _auth.FilterByExplicitPermissions(
                                    members.Select(x => x.UserId), objectId, DataConnection.Operation.AccessDataConnection);

                // A null result from the permission filter is reported as a failure, not treated
                // as an empty set.
                if (accesses == null)
                {
                    return Json("There was a problem retrieving the authorization list.");
                }

                // AllowAccess is true only for members whose ids came back from the
                // explicit-permission filter.
                var result = new PermissionUsersInfo()
                {
                    Users = permissionUsers.Select(x => new PermissionUser
                    {
                        AllowAccess = accesses.Contains(x.UserId),
                        Name = x.Name,
                        UserId = x.UserId,
                        Username = x.Username,
                        RegistrationToken = x.RegistrationToken,
                        Email = x.Email,
                        IsActive = x.IsActive,
                        IsPrimary = x.IsPrimary,
                        IsPublisher = x.IsPublisher
                    }).ToArray(),
                    PageCount = page_count
                };

                return Json(result);
            }
        }

        /// <summary>
        /// This mirrors GetUsersForId for user groups and returns a PermissionUserGroupsInfo with
        /// the same paging.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult GetUserGroupsForId(string hubId, string objectId, int pageIndex, int pageSize, bool isActivity)
        {
            var userId = (this.User.Identity as CustomIdentity).Id;
            // A null result means the service failed, while an empty page returns an empty string
            // below.
            var userGroups = _users.GetUserGroups(userId, hubId, pageSize, pageIndex);
            if (userGroups == null)
                return Json("There was a problem retrieving the user groups.");

            var userGroupsList = userGroups;
            if (userGroupsList.Count() < 1)
                return Json("");

            var countObject = _users.GetUserGroupsCount(userId, hubId);
            if (countObject is string)
            {
                return Json("There was a problem retrieving the number of user-groups. " + countObject.ToString());
            }

            // The page count is rounded up the same way as for users, for example 11 groups at 10
            // per page gives 2 pages.
            int page_count = Convert.ToInt32(Math.Ceiling(Convert.ToDecimal(countObject) / pageSize));

            if (isActivity)
            {
                // In activity mode, the levels are read against hubId, not objectId. Full beats
                // Read, and anything else is None.
                var accessRead = _auth.FilterByExplicitPermissions(
                    userGroupsList.Select(x => x.Id), hubId, Hub.Operation.ReadActivity);

                var accessFull = _auth.FilterByExplicitPermissions(
                    userGroupsList.Select(x => x.Id), hubId, Hub.Operation.ManageActivity);

                var result = new PermissionUserGroupsInfo()
                {                     
                    UserGroups = userGroupsList.Select(x => new PermissionGroup
                    {
                        AccessLevel = (accessFull.Contains(x.Id)
                            ? Hub.ActivityAccess.Full.ToString() : accessRead.Contains(x.Id)
                            ? Hub.ActivityAccess.Read.ToString() : Hub.ActivityAccess.None.ToString()).ToLower(),
                        Name = x.Name,
                        Id = x.Id
                    }).ToArray(),
                    PageCount = page_count
                };

                return Json(result);

            } else {
                // The same prefix rule as for users picks the operation to check.
                var accesses = objectId.StartsWith("dashboardgroup/") ?
                                _auth.FilterByExplicitPermissions(
                                    userGroupsList.Select(x => x.Id), objectId, DashboardGroup.Operation.AccessDashboardGroup) :
                            objectId.StartsWith("dashboard/") ?
                                _auth.FilterByExplicitPermissions(
                                    userGroupsList.Select(x => x.Id), objectId, Dashboard.Operation.AccessDashboard) :
                                _auth.FilterByExplicitPermissions(
                                    userGroupsList.Select(x => x.Id), objectId, DataConnection.Operation.AccessDataConnection);

                if (accesses == null)
                {
                    return Json("There was a problem retrieving the authorization list.");
                }

                var result = new PermissionUserGroupsInfo
                {
                    UserGroups = userGroupsList.Select(x => new PermissionGroup
                    {
                        AllowAccess = accesses.Contains(x.Id),
                        Name = x.Name,
                        Id = x.Id
                    }).ToArray(),
                    PageCount = page_count
                };

                return Json(result);
            }


        }

        /// <summary>
        /// The objectId prefix routes the change to the dashboard-group, dashboard or data service.
        /// A null result means success, and any other value is shown as error text. The JSON is an
        /// empty string on success.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult SetAccessForId(string accessorId, string objectId, bool allowAccess)
        {
            var userId = (this.User.Identity as CustomIdentity).Id;
            var result = objectId.StartsWith("dashboardgroup/") ?
                _dashgroups.SetAccess(userId, objectId, accessorId, allowAccess) :
                            objectId.StartsWith("dashboard/") ?
                _dashs.SetAccess(userId, objectId, accessorId, allowAccess) :
                _dataService.SetAccess(userId, objectId, accessorId, allowAccess);

            if (result != null)
            {
                return Json("There was a problem changing the access. " + result.ToString());
            }
            else
            {
                return Json("");
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult SetActivityForHub(string hubId, string objectId, string accessLevel)
        {
            var userId = (this.User.Identity as CustomIdentity).Id;
            // Only the exact lowercase strings "full" and "read" are recognised. Any other text,
            // including "Full", becomes None.
            var level = accessLevel == "full" ? Hub.ActivityAccess.Full
                : accessLevel == "read" ? Hub.ActivityAccess.Read : Hub.ActivityAccess.None;
            // A non-null result means the change failed, and its text is added to the message.
            var result = _hubs.SetActivityAccess(userId, hubId, objectId, level);
            if (result != null)
            {
                return result == null ?
                    Json("There was a problem saving your change.") :
                    Json("There was a problem saving your change. " + result);
            }
            else
            {
                return Json("");
            }
        }


        /// <summary>
        /// Parse string, separated by colons
        /// format: 'xxxxxxx:Name:[type/subtype]'
        /// </summary>
        private DataSourceContainer ParseContainer(string parentId, string node)
        {
            // Fewer than two colon-separated parts gives null. For example,
            // "datacontainer/3:Sales" gives Id "datacontainer/3", Name "Sales" and Type
            // "datacontainer/".
            var container = new DataSourceContainer();
            var tokens = node.Split(new char[] { ':' });

            if (tokens.Count() < 2)
                return null;

            container.Id = tokens[0];
            container.Name = tokens[1];
            container.ParentId = parentId;

            if (String.IsNullOrEmpty(node))
            {
                return container;
            }

            // Only the id prefix decides the type. Ids with neither prefix keep Type unset.
            if (tokens[0].StartsWith("datacontainer/"))
            {
                container.Type = "datacontainer/";
            }
            else if (tokens[0].StartsWith("dataconnection/"))
            {
                // A third part on a data connection becomes its Type after trimming, so
                // "dataconnection/9:Orders: a/b" gives Type "a/b". Without a third part, the Type
                // is just the prefix.
                if (tokens.Count() > 2)
                {
                    container.Type = tokens[2].Trim();
                }
                else
                {
                    container.Type = "dataconnection/";
                }
            }

            return container;
        }

        /// <summary>
        /// Walks the data hierarchy depth first. Each folder is added before all of its
        /// descendants, so a folder F at depth 0 holding source S gives F (0) followed by S (1).
        /// Every folder costs one more Browse call.
        /// </summary>
        private List<DataSourceContainer> ParseContainerChildren(string parentId, string[] nodes,
                                                string hubId, string userId, int depth)
        {
            List<DataSourceContainer> retVal = new List<DataSourceContainer>();

            foreach (var node in nodes)
            {
                var child = ParseContainer(parentId, node);
                if (child == null)
                    continue;

                // Only folders are opened further. Everything else is added as a leaf at the
                // current depth.
                if (child.Type == "datacontainer/")
                {
                    child.Depth = depth;
                    retVal.Add(child);

                    // The folder's own id is the parent for the next browse. If the result is not
                    // a hierarchy result, the folder stays in the list with no children.
                    var childrenResult = _dataService.Browse(userId, hubId, child.Id, true);

                    if (childrenResult is Server.Indexes.DataHierarchy.Result)
                    {
                        var path = childrenResult as Server.Indexes.DataHierarchy.Result;

                        var res = ParseContainerChildren(child.Id, path.Children, hubId, userId, depth + 1).ToArray();
                        foreach (var item in res)
                        {
                            retVal.Add(item);
                        }
                    }

                }
                else
                {
                    child.Depth = depth;
                    retVal.Add(child);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Turns one "id:name:index" entry into a KPI group with an empty KPI list. The third part
        /// must be an integer, so "g/2:Revenue:4" gives Index 4. ContainerId is taken from
        /// parentId, which Index passes as null.
        /// </summary>
        private KpiGroup ParseGroup(string raw, string hubId, string parentId)
        {

            var tokens = raw.Split(new char[] { ':' });

            if (tokens.Count() < 2)
                return null;

            return new KpiGroup()
            {
                Id = tokens[0],
                Name = tokens[1],
                Index = int.Parse(tokens[2]),
                HubId = hubId,
                ContainerId = parentId,
                KPIs = new List<KpiDto>()
            };
        }
    }
}
