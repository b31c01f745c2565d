/*
 * Serves the instance administrators' user list. The page view is limited to instance
 * administrators. The page then posts to JSON endpoints to page and search users, count them,
 * delete a user and e-mail a password reset link. Service calls return either the expected DTO or
 * an error value, so each action checks the result's type or nullness. Failures come back to the
 * client as a message string, and an empty string means success. Users who are inactive or have no
 * password set get their registration token attached, so the list can show it.
 */
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.ControlPanel.Models;
using System;
using System.Linq;
using System.Net.Mail;
using System.Web;
using System.Web.Mvc;
using Velrania.Server.ControlPanel.Filters;
using AutoMapper;

namespace Velrania.Server.ControlPanel.Controllers
{
    [VelraniaAuthorize]
    public class ServerUsersController : Controller
    {
        private readonly IUserService _users;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;
        private readonly IAuthorizationService _authService;
        private readonly IInstanceService _instance;
        private readonly IAdministrationService _admin;

        public ServerUsersController(IUserService users, IHubService hubs, 
                                     IMappingEngine mapper, IAuthorizationService authService, 
                                     IInstanceService instance, IAdministrationService admin)
        {
            this._users = users;
            this._hubs = hubs;
            this._mapper = mapper;
            this._authService = authService;
            this._instance = instance;
            this._admin = admin;
        }

        /// <summary>
        /// Builds temp data storage in a cookie tied to the signed-in user's id. If the identity is
        /// not a CustomIdentity, the cast gives null and reading Id throws. That exception, or any
        /// failure in the constructor, falls back to MVC's default provider.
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
        
        [HttpGet]
        public ActionResult Index()
        {
            string user = (User.Identity as CustomIdentity).Id;
            ServerUsersModel mdl = new ServerUsersModel();
            mdl.PageSize = 10;

            // Only a holder of the InstanceAdmin role on the instance named by
            // SettingsUtil.INSTANCE_ID gets the page. Everyone else goes back to the account page.
            bool proceed = _authService.GetRolesForUser<Instance, Instance.Role>(user, SettingsUtil.INSTANCE_ID).Contains(Instance.Role.InstanceAdmin);
            if(!proceed)
                return RedirectToAction("Index", "Account");

            // Loads the first page: 10 rows, index 0, no search text. The last flag is false here
            // and true in PageGrid.
            object result = _instance.GetUsers(user, mdl.PageSize, 0, null, false);
            if(result is MemberDto[] == false)
            {
                ModelState.AddModelError("", "There was a problem retrieving the user list. " + result.ToString());
                return RedirectToAction("Index", "Home");
            }

            var records = _mapper.Map<MemberDto[], RegisteredMember[]>(result as MemberDto[]);
            foreach(var record in records)
            {
                // Every "token:" in the service's reply is removed. For example, "token:abc" is
                // stored as "abc".
                if(!record.IsActive || record.IsPasswordSet == false)
                    record.RegistrationToken = _users.GetRegistrationToken(user, record.UserId).Replace("token:", "");
            }
            mdl.Users = records;
            // The total for the pager uses no search filter, so it counts all users.
            mdl.UserCount = _instance.GetUserCount(null, false);

            return View(mdl);
        }

        /// <summary>
        /// The response is either a RegisteredMember array or a message string, so the client must
        /// check what kind of JSON came back.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult PageGrid(int index, int pageSize, string search)
        {
            string user = (User.Identity as CustomIdentity).Id;
            try
            {
                object result = _instance.GetUsers(user, pageSize, index, search, true);
                if (result is MemberDto[] == false)
                    return Json("There was a problem retrieving your data. " + result.ToString());

                var records = _mapper.Map<MemberDto[], RegisteredMember[]>(result as MemberDto[]);
                foreach(var record in records)
                {
                    if(!record.IsActive || record.IsPasswordSet == false)
                        record.RegistrationToken = _users.GetRegistrationToken(user, record.UserId).Replace("token:", "");
                }
                return Json(records);
            }
            catch(Exception ex)
            {
                return Json("There was a problem retrieving your data. " + ex.Message);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult UserCount(string search)
        {
            // Passes the search text so the pager total matches the filtered rows that PageGrid
            // returns.
            int count = _instance.GetUserCount(search, true);
            return Json(count);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteUser(string userId, string username)
        {
            string user = (User.Identity as CustomIdentity).Id;
            // A null reply means the user was deleted. Any other reply is the service's error
            // text.
            string result = _users.Delete(user, userId);
            if(result != null)
                return Json("There was a problem removing user. " + result.ToString());

            return Json("");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult ResetPassword(string userId)
        {
            string user = (User.Identity as CustomIdentity).Id;
            // Stops before any reset if the reply is not a UserDto or the user has no e-mail
            // address.
            UserDto u = _users.Load(user, userId) as UserDto;

            if(u == null || string.IsNullOrEmpty(u.Email))
                return Json("Unable to get user e-mail.");

            // The reset happens before the token is fetched and the mail is sent. If a later step
            // returns an error, this reset stays in effect.
            string result = _users.ResetPassword(user, userId);
            if(result != null)
                return Json("There was a problem resetting your password. " + result.ToString());

            string key = _users.GetPasswordResetToken(user, userId);
            // A valid reply has the form "token:<ticket>". Any other reply is treated as error
            // text.
            if (!key.StartsWith("token:"))
                return Json("There was a problem resetting your password. " + key.ToString());

            // Takes the part after the first colon, so "token:xyz" gives "xyz". A ticket that
            // itself contains a colon would be cut short at that colon.
            string ticket = key.Split(new char[] { ':' })[1];
            object templateResponse = _admin.LoadEmailTemplate(user, "email/2");
            // The template service returns object, so anything other than an EmailTemplate is
            // shown as an error.
            if (templateResponse is Velrania.Server.Core.Administration.EmailTemplate == false)
                return Json("Unable to load email templates. " + templateResponse.ToString());

            Velrania.Server.Core.Administration.EmailTemplate template = templateResponse as Velrania.Server.Core.Administration.EmailTemplate;

            // A SmtpClient built with no arguments reads its host and port from the application's
            // mailSettings configuration. The message has no From set, so a default sender must be
            // configured there.
            using (MailMessage msg = new MailMessage())
            using (SmtpClient client = new SmtpClient())
            {
                msg.To.Add(u.Email);
                msg.Subject = template.Subject;

                // The ticket and e-mail are URL-encoded so that characters such as '+' or '&' survive
                // in the query string. For example, "a+b" becomes "a%2bb".
                string url = UriUtil.BASE_URI + "Account/ResetPassword?token=" + HttpUtility.UrlEncode(ticket) + "&email=" + HttpUtility.UrlEncode(u.Email);
                // Fills the link placeholder and turns each [cr] marker into a CRLF line break.
                msg.Body = template.Body.Replace("[ForgotPasswordLink]", url).Replace("[cr]", "\r\n");
                // An exception from Send is not caught here, so it leaves the action instead of
                // becoming a JSON message.
                client.Send(msg);
            }

            return Json("");
        }
    }
}
