/*
 * Serves the control-panel pages and AJAX endpoints for managing a hub's dashboard groups and
 * dashboards. Each write action takes the caller's id from the CustomIdentity and passes the
 * change to a dashboard or group service. It then turns the service's reply into a JSON string: a
 * null or the expected type means success, anything else becomes an error message, and exceptions
 * are caught and reported the same way. Index builds the page model by loading each group and its
 * dashboards in index order, each with a viewer URL carrying a fresh auth token. The permission
 * partials read the group being edited from TempData and mark which hub users and user groups
 * already hold explicit read permission on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.ControlPanel.Models;
using AutoMapper;
using Velrania.Server.ControlPanel.Filters;
using System.Drawing.Imaging;
using System.IO;
using Ionic.Zip;
using Raven.Client;
using Raven.Abstractions.Data;
using Velrania.Server.Core.Data;
using System.Web.Optimization;

namespace Velrania.Server.ControlPanel.Controllers
{
    /// <summary>
    /// Every action runs behind VelraniaAuthorize. Index also needs HubEnforce and, for anyone but
    /// the administrator id, the HubIsOwner flag in TempData.
    /// </summary>
    [VelraniaAuthorize]
    public class DashboardsController : Controller
    {
        /// <summary>
        /// TempData is kept by a CookieTempDataProvider bound to the signed-in user's id. If the
        /// identity is not a CustomIdentity, the as-cast yields null and reading Id throws, so the
        /// catch falls back to MVC's default provider. Any failure while building the cookie
        /// provider takes the same path.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                var id = (User.Identity as CustomIdentity).Id;
                return new CookieTempDataProvider(_mapper, _hubs, id);
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }

        /// <summary>
        /// Used directly only to read thumbnail attachments; all other data goes through the
        /// services below.
        /// </summary>
        private readonly IDocumentStore _store;
        private readonly IDashboardGroupService _dashgroups;
        private readonly IDashboardService _dashs;
        private readonly IUserService _user;
        private readonly IAuthorizationService _ias;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;
        /// <summary>
        /// Issues the token that Index embeds in each dashboard viewer URL.
        /// </summary>
        private readonly IAuthenticationTokenService _authToken;

        public DashboardsController(IDocumentStore store, IDashboardGroupService dashgroups, IDashboardService dashs, IUserService user, IHubService hubs, IAuthorizationService ias, IMappingEngine mapper, IAuthenticationTokenService authToken)
            : base()
        {
            _store = store;
            _dashs = dashs;
            _dashgroups = dashgroups;
            _user = user;
            _hubs = hubs;
            _ias = ias;
            _mapper = mapper;
            _authToken = authToken;
        }

        /// <summary>
        /// Moves a dashboard into groupId at position index. Move returns null on success and an
        /// error text otherwise. That text, or any exception message, becomes the JSON payload, so
        /// the client tells outcomes apart only by the message.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult AssignDashboard(string dashboardId, string groupId, int index)
        {
            try
            {
                // The as-cast gives null for any other identity type, and the resulting
                // NullReferenceException is caught below like a service failure.
                var id = (User.Identity as CustomIdentity).Id;

                var msg = _dashs.Move(id, dashboardId, groupId, index);
                if (msg != null)
                {
                    return Json("There was a problem saving your changes. " + msg);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem saving your changes. " + ex.Message);
            }
            return Json("Your change was saved successfully.");
        }

        /// <summary>
        /// Creates the group first, then grants access. On success the JSON payload is the new
        /// DashboardGroupDto object rather than a string, which sets it apart from the error texts.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult CreateGroup(string hubId, string name, string userIds, string groupIds)
        {
            try
            {
                var id = (User.Identity as CustomIdentity).Id;

                var group = new DashboardGroupDto() { Name = name, HubId = hubId };
                var obj = _dashgroups.Create(id, hubId, group);
                // Create returns either the stored DTO or some other object describing the
                // failure, and that object's ToString becomes the message.
                if (!(obj is DashboardGroupDto))
                {
                    return Json("There was a problem creating dashboard group: " + obj.ToString());
                }
                var newGroup = obj as DashboardGroupDto;

                // Explicit permissions on the new group's id are cleared before any grant, so the
                // only explicit access it ends with is what this request lists.
                _ias.ClearExplicitPermissions(newGroup.Id);

                // Both lists are comma-separated and empty entries are dropped: "u1,,u2," yields
                // u1 and u2, and an empty string yields nothing. A null list makes Split throw,
                // which lands in the catch after the group already exists.
                var userIdarr = userIds.Split(',');
                var ids1 = userIdarr.Where(x => x.Length > 0).ToArray();
                var groupIdarr = groupIds.Split(',');
                var ids2 = groupIdarr.Where(x => x.Length > 0).ToArray();
                // User ids and user-group ids are granted through the same SetAccess call with
                // true, users first, with no marker of which kind each id is.
                foreach (var aid in Enumerable.Concat(ids1, ids2))
                {
                    _dashgroups.SetAccess(id, newGroup.Id, aid, true);
                }

                return Json(obj);
            }
            catch (Exception ex)
            {
                return Json("There was a problem creating dashboard group': " + ex.Message);
            }
        }

        /// <summary>
        /// Delete returns null on success and the reason otherwise, following the same reply
        /// contract as AssignDashboard.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteDashboard(string dashboardId, string name)
        {
            try
            {
                var id = (User.Identity as CustomIdentity).Id;

                var msg = _dashs.Delete(id, dashboardId);
                if (msg != null)
                {
                    return Json("There was a problem saving your changes. " + msg);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem saving your changes. " + ex.Message);
            }
            return Json("Dashboard was successfully deleted.");
        }

        /// <summary>
        /// Uses the same null-means-success contract as the dashboard actions; what becomes of the
        /// group's dashboards is left to the service's Delete.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteGroup(string groupId, string name)
        {
            try
            {
                var id = (User.Identity as CustomIdentity).Id;
                var msg = _dashgroups.Delete(id, groupId);
                if (msg != null)
                {
                    return Json("There was a problem deleting dashboard group. " + msg);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem deleting dashboard group. " + ex.Message);
            }
            return Json("'Dashboard group was successfully deleted.");
        }

        /// <summary>
        /// Renaming is a load-modify-update cycle. The whole loaded DTO is sent back with only Name
        /// changed, so its other fields keep the values just loaded.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult EditDashboard(string dashboardId, string newName)
        {
            try
            {
                var id = (User.Identity as CustomIdentity).Id;

                var objDash = _dashs.Load(id, dashboardId);
                if (!(objDash is DashboardDto))
                {
                    return Json("There was a problem saving your changes. " + objDash.ToString());
                }
                var dash = objDash as DashboardDto;

                dash.Name = newName;

                var obj = _dashs.Update(id, dashboardId, dash);
                // Update signals success by returning a Dashboard entity rather than the DTO type;
                // any other result is appended to the error text.
                if (!(obj is Dashboard))
                {
                    return Json("There was a problem saving your changes. " + obj);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem saving your changes. " + ex.Message);
            }
            return Json("Your change was saved successfully.");
        }

        /// <summary>
        /// Sets the dashboard's hidden flag, which Index later passes to the view through each
        /// dashboard's Hidden field.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult SetHidden(string dashboardId, bool isHidden)
        {
            try
            {
                var id = (User.Identity as CustomIdentity).Id;

                var msg = _dashs.SetHidden(id, dashboardId, isHidden);
                if (msg != null)
                {
                    return Json("There was a problem saving your changes. " + msg);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem saving your changes. " + ex.Message);
            }
            return Json("Your change was saved successfully.");
        }


        /// <summary>
        /// Uses the same load-modify-update steps as EditDashboard, but Update here returns null on
        /// success rather than an entity.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult EditGroup(string groupId, string newName)
        {
            try
            {
                var id = (User.Identity as CustomIdentity).Id;

                var objGroup = _dashgroups.Load(id, groupId);
                if (!(objGroup is DashboardGroupDto))
                {
                    return Json("There was a problem saving your changes. " + objGroup.ToString());
                }
                var group = objGroup as DashboardGroupDto;

                group.Name = newName;

                var msg = _dashgroups.Update(id, groupId, group);
                if (msg != null)
                {
                    return Json("There was a problem saving your changes. " + msg);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem saving your changes. " + ex.Message);
            }
            return Json("Your change was saved successfully.");
        }

        /// <summary>
        /// Renders one hub's groups with their dashboards; id is the hub id without its "hub/"
        /// prefix.
        /// </summary>
        [HttpGet]
        [HubEnforce]
        public ActionResult Index(string id)
        {
            string currentId = (User.Identity as CustomIdentity).Id;

            // Only the identity "user/1" skips the owner check.
            var isAdmin = currentId == "user/1";

            if (!isAdmin)
            {
                // Peek reads the owner flag without marking it for removal, so it stays available
                // to later requests. A missing flag or false sends the user to the account page.
                var isOwner = TempData.Peek("HubIsOwner");
                if (isOwner == null || !Convert.ToBoolean(isOwner.ToString()))
                {
                    return RedirectToAction("Index", "Account");
                }
            }

            // The id is built before the emptiness check, but an empty id still ends in the
            // redirect at the bottom and never queries "hub/".
            var hubId = "hub/" + id;
            if (!String.IsNullOrEmpty(id))
            {
                // A new token is generated on every page load. When none is produced, the viewer
                // URLs carry an empty token, because String.Format renders null as empty.
                var currentAuthToken = _authToken.Generate((User.Identity as CustomIdentity).Name);
                if (currentAuthToken != null)
                {
                    TempData["CurrentAuthToken"] = currentAuthToken;
                }

                var groups = _dashgroups.GetGroupsInHub(currentId, hubId, false);

                // GetDashboardInfosInGroup is called once per group when ToList runs. The sorting
                // and URL projection stay deferred until the view enumerates Dashboards, and they
                // run again on each enumeration.
                var gnd = groups.Select(x => new GroupAndDashboards()
                {
                    Group = x,
                    Dashboards = _dashs.GetDashboardInfosInGroup(currentId, x.Id)
                        .OrderBy(y => y.Index)
                        .Select(z => new MyDashboardInfoDto()
                        {
                            DashboardGroupId = z.DashboardGroupId,
                            Description = z.Description,
                            Guid = z.Guid,
                            Hidden = z.Hidden,
                            Id = z.Id,
                            Index = z.Index,
                            Name = z.Name,
                            Url = GetUrlForDashboard(z.Guid, currentAuthToken)
                        })
                });

                return View(gnd.ToList());
            }

            return RedirectToAction("Index", "Account");
        }

        /// <summary>
        /// Attachment keys join size and guid with no separator, so size "small" and guid "abc"
        /// read "thumbnail-smallabc". A missing attachment redirects to the default thumbnail image
        /// instead of returning 404.
        /// </summary>
        [HttpGet]
        public ActionResult GetThumbnail(string guid, string size)
        {
            var att = _store.DatabaseCommands.GetAttachment(String.Format("thumbnail-{0}{1}", size, guid));
            if (att != null)
            {
                // The content type is always image/png.
                return File(att.Data(), "image/png");
            }
            return Redirect(Url.Content("~/Images/dashboards/thumb.png"));
        }

        /// <summary>
        /// Moves the dashboard to newIndex through ChangeIndex, which returns null on success.
        /// Unlike AssignDashboard, no target group is given.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult ReorderDashboard(string dashboardId, int newIndex)
        {
            try
            {
                var id = (User.Identity as CustomIdentity).Id;

                var msg = _dashs.ChangeIndex(id, dashboardId, newIndex);
                if (msg != null)
                {
                    return Json("There was a problem saving your changes. " + msg);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem saving your changes. " + ex.Message);
            }
            return Json("Your change was saved successfully.");
        }

        /// <summary>
        /// Follows the same contract as ReorderDashboard, applied to a dashboard group's index.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult ReorderGroup(string groupId, int newIndex)
        {
            try
            {
                var id = (User.Identity as CustomIdentity).Id;

                var msg = _dashgroups.ChangeIndex(id, groupId, newIndex);
                if (msg != null)
                {
                    return Json("There was a problem saving your changes. " + msg);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem saving your changes. " + ex.Message);
            }
            return Json("Your change was saved successfully.");
        }

        /// <summary>
        /// Runs only as a child action inside another view. The markup is built afresh on every
        /// render for the current user and the group held in TempData.
        /// </summary>
        [ChildActionOnly]
        public ActionResult DashboardsPermissionsSetter(string id)
        {
            var currentId = (User.Identity as CustomIdentity).Id;

            var hubId = "hub/" + id;
            // hubId always carries the "hub/" prefix, so this test passes for any id. Only an
            // empty currentId skips the lists, which leaves both ViewData entries unset.
            if (!String.IsNullOrEmpty(hubId) && !String.IsNullOrEmpty(currentId))
            {
                var al1 = _user.GetUserGroups(currentId, hubId, Int32.MaxValue, 0);
                var al2 = _hubs.GetMembers(currentId, hubId, Int32.MaxValue, 0, null) as IEnumerable<MemberDto>;

                IEnumerable<string> groupAccesses = new List<string>();
                IEnumerable<string> userAccesses = new List<string>();
                // The group being edited arrives through TempData, and Peek keeps it for further
                // requests. Without it, both access lists stay empty and every entry shows
                // HasAccess false.
                var dashboardGroupId = TempData.Peek("DashboardGroupId") as string;
                if (dashboardGroupId != null)
                {
                    // Only the ids that FilterByExplicitPermissions returns for AccessDashboardGroup on
                    // that group are marked as having access.
                    groupAccesses = _ias.FilterByExplicitPermissions(al1.Select(x => x.Id), dashboardGroupId, DashboardGroup.Operation.AccessDashboardGroup);
                    userAccesses = _ias.FilterByExplicitPermissions(al2.Select(x => x.UserId), dashboardGroupId, DashboardGroup.Operation.AccessDashboardGroup);
                }

                ViewData["DashboardsGroups"] = al1.Select(x => new GroupAccess() { Group = x, HasAccess = groupAccesses.Contains(x.Id) }).ToList();
                ViewData["DashboardsUsers"] = al2.Select(x => new UserAccess() { User = x, HasAccess = userAccesses.Contains(x.UserId) }).ToList();
            }

            return PartialView();
        }

        /// <summary>
        /// Builds the same lists as DashboardsPermissionsSetter, plus DashboardsFilteredUsers
        /// narrowed by filter.
        /// </summary>
        [HttpGet]
        public ActionResult DashboardsPermissionsUsers(string id, string filter)
        {
            var currentId = (User.Identity as CustomIdentity).Id;

            var hubId = "hub/" + id;
            if (!String.IsNullOrEmpty(hubId) && !String.IsNullOrEmpty(currentId))
            {
                var al2 = _hubs.GetMembers(currentId, hubId, Int32.MaxValue, 0, null) as IEnumerable<MemberDto>;
                var al1 = _user.GetUserGroups(currentId, hubId, Int32.MaxValue, 0);

                IEnumerable<string> groupAccesses = new List<string>();
                IEnumerable<string> userAccesses = new List<string>();
                var dashboardGroupId = TempData.Peek("DashboardGroupId") as string;
                if (dashboardGroupId != null)
                {
                    groupAccesses = _ias.FilterByExplicitPermissions(al1.Select(x => x.Id), dashboardGroupId, DashboardGroup.Operation.AccessDashboardGroup);
                    userAccesses = _ias.FilterByExplicitPermissions(al2.Select(x => x.UserId), dashboardGroupId, DashboardGroup.Operation.AccessDashboardGroup);
                }

                ViewData["DashboardsGroups"] = al1.Select(x => new GroupAccess() { Group = x, HasAccess = groupAccesses.Contains(x.Id) }).ToList();
                // l1 stays a deferred query. DashboardsUsers gets a materialized copy, while
                // DashboardsFilteredUsers re-runs the projection and the Contains checks whenever
                // the view enumerates it.
                var l1 = al2.Select(x => new UserAccess() { User = x, HasAccess = userAccesses.Contains(x.UserId) });
                ViewData["DashboardsUsers"] = l1.ToList();

                if (l1 != null)
                {
                    if (filter != null)
                    {
                        // String.Contains is ordinal and case-sensitive, so filter "ann" matches
                        // the name "Joanne" but not "Ann". A null Email or Name never matches, and
                        // a null filter keeps every member.
                        ViewData["DashboardsFilteredUsers"] = l1.Where(x =>
                            (x.User.Email != null && x.User.Email.Contains(filter)) ||
                            (x.User.Name != null && x.User.Name.Contains(filter)));
                    }
                    else
                    {
                        ViewData["DashboardsFilteredUsers"] = l1;
                    }
                }
            }
            return PartialView();
        }

        /// <summary>
        /// The v parameter is the current tick count, so every generated URL differs from earlier
        /// ones for the same dashboard.
        /// </summary>
        private string GetUrlForDashboard(string guid, string token)
        {
            return String.Format("/viewer/dashboard?dashboardguid={0}&v={1}&token={2}", guid, DateTime.Now.Ticks, token);
        }
    }

    /// <summary>
    /// Page model for Index: one dashboard group together with its dashboards, sorted by Index.
    /// </summary>
    public class GroupAndDashboards
    {
        public DashboardGroupDto Group { get; set; }
        public IEnumerable<MyDashboardInfoDto> Dashboards { get; set; }
    }
}
