/*
 * Lets a hub owner manage user groups. The Index page lists the hub's groups. JSON actions create,
 * rename and delete groups. AddRemoveUsers shows hub members page by page, each marked as in or
 * out of one group, and PageGrid and UserCount back its paging and search. Page actions rely on a
 * "HubIsOwner" flag read from temp data, which a cookie-backed provider keeps per user. Service
 * calls return either a DTO or error text, so every action tests the result's type. Failures
 * become a message string, or a redirect to the group list. Member rows are mapped to
 * RegisteredMember, then SetMemberStatusById marks those whose ids the service reports as group
 * members.
 */
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.ControlPanel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using AutoMapper;

namespace Velrania.Server.ControlPanel.Controllers
{
    [VelraniaAuthorize]
    public class UserGroupsController : Controller
    {
        private readonly IUserService _users;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;
        private readonly IAuthorizationService _authService;

        public UserGroupsController(IUserService users, IHubService hubs, IMappingEngine mapper, IAuthorizationService authService)
        {
            this._users = users;
            this._hubs = hubs;
            this._mapper = mapper;
            this._authService = authService;
        }

        /// <summary>
        /// Same cookie temp data provider as the admin users page. It falls back to MVC's default
        /// provider when the identity is not a CustomIdentity or construction fails.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                string user = (User.Identity as CustomIdentity).Id;
                return new CookieTempDataProvider(_mapper, _hubs, user);
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }


        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult CreateUserGroup(string hubId, string name, string id)
        {
            try
            {
                string user = (User.Identity as CustomIdentity).Id;
                var dto = new UserGroupDto() {Name = name, HubId = hubId};
                var result = _users.CreateGroup(user, hubId, dto);
                if(result is UserGroupDto == false)
                    return Json("There was a problem creating user group: " + result.ToString());

                // Maps the new group to MyUserGroupDto and returns it so the client can add the
                // row without reloading. Any failure, thrown or returned, comes back as a string
                // instead.
                var mapped = _mapper.Map<UserGroupDto, MyUserGroupDto>(result as UserGroupDto);
                // Names only an action, so the link points into this controller. Its exact shape
                // depends on the route table.
                mapped.AddRemoveURL = Url.Action("AddRemoveUsers", new { id = id, userGroupId = mapped.Id });

                return Json(mapped);

            }
            catch(Exception ex)
            {
                return Json("There was a problem creating user group: " + ex.Message);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteUserGroup(string userGroupId, string name)
        {
            try
            {
                string user = (User.Identity as CustomIdentity).Id;
                // A null reply means the group is gone. On success this action returns a non-empty
                // confirmation, so the client must tell success from failure by the text.
                string result = _users.DeleteGroup(user, userGroupId);
                if(result != null)
                    return Json("There was a problem deleting user group. " + result.ToString());
            }
            catch(Exception ex)
            {
                return Json("There was a problem deleting user group. " + ex.Message);
            }

            return Json("User group was successfully deleted.");
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult EditUserGroup(string userGroupId, string newName)
        {
            try
            {
                string user = (User.Identity as CustomIdentity).Id;
                // Loads the whole group and changes only Name, so the update sends back every
                // other field as it was loaded. newName is not checked here.
                var result = _users.LoadGroup(user, userGroupId);
                if(result is UserGroupDto == false)
                    return Json("There was a problem saving your changes. " + result.ToString());
                
                (result as UserGroupDto).Name = newName;
                string success = _users.UpdateGroup(user, userGroupId, (result as UserGroupDto));
                if(success != null)
                    return Json("There was a problem saving your changes. " + success.ToString());
            }
            catch(Exception ex)
            {
                
                return Json("There was a problem saving your changes. " + ex.Message);
            }

            return Json("Your change was saved successfully.");
        }

        [HttpGet]
        [HubEnforce]
        public ActionResult Index(string id)
        {
            string user = (User.Identity as CustomIdentity).Id;
            // Builds the full hub id from the short one. For example, "42" becomes "hub/42".
            string hubId = "hub/" + id;

            // The account "user/1" skips the owner check.
            bool isRoot = user == "user/1";
            if(!isRoot)
            {
                // Peek reads the flag without marking it for removal, so it stays available to
                // later requests. Convert.ToBoolean accepts "True" or "False" in any case; any
                // other text throws FormatException.
                if(TempData.Peek("HubIsOwner") == null || Convert.ToBoolean(TempData.Peek("HubIsOwner").ToString()) == false)
                    return RedirectToAction("Index", "Account", new { id = id });
            }

            // An empty id, from a caller who passed the owner check, leads to log-off.
            if(!string.IsNullOrEmpty(id))
            {
                // Page size int.MaxValue with index 0 fetches every group in one page.
                var result = _users.GetUserGroups(user, hubId, int.MaxValue, 0);
                return View(result);
            }

            return RedirectToAction("LogOff", "Account", new { id = id });
        }

        [HttpGet]
        [HubEnforce]
        public ActionResult AddRemoveUsers(string id, string userGroupId)
        {
            // This owner check has no exception for "user/1", unlike Index.
            if(TempData.Peek("HubIsOwner") == null || Convert.ToBoolean(TempData.Peek("HubIsOwner").ToString()) == false)
                return RedirectToAction("Index", "Account", new { id = id });

            string user = (User.Identity as CustomIdentity).Id;
            string hubId = "hub/" + id;

            var model = new AddRemoveUserGroupModel();
            model.UserGroupId = userGroupId;
            model.PageSize = 10;

            // validate user group...
            var groupResult = _users.LoadGroup(user, userGroupId);
            if(groupResult is UserGroupDto == false)
                return RedirectToAction("Index", "UserGroups", new { id = id });

            model.UserGroupName = (groupResult as UserGroupDto).Name;

            // validate the user against the hub and paging...
            var result = _hubs.GetMembers(user, hubId, model.PageSize, 0, null);
            if (result is MemberDto[] == false)
                return RedirectToAction("Index", "UserGroups", new { id = id });


            // validate users against user group...
            var users = _mapper.Map<MemberDto[], RegisteredMember[]>(result as MemberDto[]);
            IEnumerable<string> members;
            try
            {
                // The ids returned here are treated as the group's members among this page's
                // users. A PermissionDeniedException is treated like any other failed check.
                members = _users.FilterUsersByUserGroup(user, userGroupId, hubId, 
                    users.Select(x => x.UserId), false);
            } catch(PermissionDeniedException)
            {
                return RedirectToAction("Index", "UserGroups", new { id = id });
            }
            
            var userMembers = SetMemberStatusById(users.ToList(), members.ToList());

            model.Users = userMembers.ToArray();

            // The pager's total counts all hub members, with no search filter.
            var resultCount = _hubs.GetMemberCount(user, hubId, null);
            if(resultCount is int == false)
                return RedirectToAction("Index", "UserGroups", new { id = id });

            model.UserCount = (int)resultCount;

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult AddUsers(string userIds, string userGroupId)
        {
            string user = (User.Identity as CustomIdentity).Id;
            // userIds is a comma-separated list. The count in the reply is the number of split
            // pieces, so "a,b," reports 3, because the trailing empty entry is counted.
            string result = _users.AddUsersToUserGroup(user, userIds.Split(new char[] { ',' }), userGroupId);
            if(result != null)
                return Json("There was a problem adding these users. " + result.ToString());

            return Json("Added " + userIds.Split(new char[] { ',' }).Length + " user(s).");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult AddUser(string userId, string userGroupId, string username)
        {
            string user = (User.Identity as CustomIdentity).Id;
            // Splits the single id on commas too, so a list passed here is handled the same way as
            // in AddUsers.
            string result = _users.AddUsersToUserGroup(user, userId.Split(new char[] { ',' }), userGroupId);
            if(result != null)
                return Json("There was a problem adding user. " + result.ToString());

            return Json("Added user.");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult RemoveUsers(string userIds, string userGroupId)
        {
            string user = (User.Identity as CustomIdentity).Id;
            // Same list format and counting as AddUsers, including empty entries.
            string result = _users.RemoveUsersFromUserGroup(user, userIds.Split(new char[] { ',' }), userGroupId);
            if(result != null)
                return Json("There was a problem removing these users. " + result.ToString());

            return Json("Removed " + userIds.Split(new char[] { ',' }).Length + " user(s).");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult RemoveUser(string userId, string userGroupId, string username)
        {
            string user = (User.Identity as CustomIdentity).Id;
            string result = _users.RemoveUsersFromUserGroup(user, userId.Split(new char[] { ',' }), userGroupId);
            if(result != null)
                return Json("There was a problem removing user. " + result.ToString());

            return Json("Removed user.");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult PageGrid(string hubId, int index, int pageSize, string userGroupId, string search)
        {
            string user = (User.Identity as CustomIdentity).Id;
            if (string.IsNullOrEmpty(hubId))
                return Json("There was a problem retrieving this data; invalid Hub ID.");

            var result = _hubs.GetMembers(user, hubId, pageSize, index, search);
            if (result is MemberDto[] == false)
            {
                ModelState.AddModelError("", "There was a problem retrieving the user list. " + result.ToString());
                return Json("There was a problem retrieving your data. " + result.ToString());
            }


            var users = _mapper.Map<MemberDto[], RegisteredMember[]>(result as MemberDto[]);
            foreach(var record in users)
            {
                // Attaches registration tokens the same way as the admin users list, removing
                // every "token:" from the reply.
                if(!record.IsActive || record.IsPasswordSet == false)
                    record.RegistrationToken = _users.GetRegistrationToken(user, record.UserId).Replace("token:", "");
            }

            IEnumerable<string> members;
            try
            {
                // Only PermissionDeniedException becomes a message. Any other exception leaves the
                // action.
                members = _users.FilterUsersByUserGroup(user, userGroupId, hubId, 
                    users.Select(x => x.UserId), false);
            } catch(PermissionDeniedException perr)
            {
                return Json("There was a problem retrieving this data:" + perr.Message);
            }
            
            // Marks membership on the mapped rows and returns those same objects as JSON.
            var userMembers = SetMemberStatusById(users.ToList(), members.ToList());

            return Json(userMembers.ToArray());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult UserCount(string hubId, int pageSize, string search)
        {
            string user = (User.Identity as CustomIdentity).Id;
            // The count uses the same search text as PageGrid, so the pager total matches the
            // filtered rows.
            var result = _hubs.GetMemberCount(user, hubId, search);
            if(result is int == false)
                return Json("There was a problem retrieving your data. " + result.ToString());

            return Json(result);
        }

        /// <summary>
        /// Checks every member id against each user. This is quadratic work, but lists hold one
        /// page. The method only sets IsMember to true and never clears it, so non-members keep the
        /// value the mapper gave them. Duplicate member ids have no extra effect. The same list is
        /// changed in place and returned.
        /// </summary>
        private List<RegisteredMember> SetMemberStatusById(List<RegisteredMember> users, List<string> members)
        {
            foreach(var user in users)
            {
                var result = members.Where(m => m == user.UserId).ToList();
                if(result != null && result.Count() > 0)
                    user.IsMember = true;
            }

            return users;
        }

        private List<RegisteredMember> SetMemberStatus(List<RegisteredMember> users, List<RegisteredMember> members)
        {
            foreach(var user in users)
            {
                var result = members.Where(m => m.Username == user.Username).ToList();
                if(result != null && result.Count() > 0)
                    user.IsMember = true;
            }

            return users;
        }

    }
}
