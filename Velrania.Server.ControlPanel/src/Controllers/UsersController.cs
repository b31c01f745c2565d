/*
 * Serves the hub member administration pages and the JSON calls behind their member grid. Index
 * renders the first page of members, and PageGrid, UserCount and OwnerCount serve later pages,
 * searches and counts. AddToHub adds existing accounts by username, Invite adds or registers
 * accounts by e-mail and mails them, and RemindUser resends a registration link. Every action
 * takes the caller's id from the CustomIdentity the authorize filter checked. The hub and user
 * services report failure by returning a message or a value of an unexpected type instead of
 * throwing. TempData, kept by a cookie provider bound to the caller, carries HubName and
 * HubIsOwner between requests and gates Index for non-admins.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Web;
using System.Web.Mvc;

using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Core;
using Velrania.Server.Core.Administration;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;

using AutoMapper;

namespace Velrania.Server.ControlPanel.Controllers
{
    /// <summary>
    /// Applied to the class, so every action, including the JSON ones, requires the ticket and
    /// token match checked by VelraniaAuthorizeAttribute.
    /// </summary>
    [VelraniaAuthorize]
    public class UsersController : Controller
    {
        /// <summary>
        /// Injected services; every call on them passes an acting user id as its first argument,
        /// usually the signed-in caller's.
        /// </summary>
        private readonly IUserService _users;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;
        private readonly IAuthorizationService _authService;
        private readonly IAdministrationService _adminService;

        public UsersController(IUserService users, IHubService hubs, IMappingEngine mapper, IAuthorizationService authService, IAdministrationService adminService)
        {
            _users = users;
            _hubs = hubs;
            _mapper = mapper;
            _authService = authService;
            _adminService = adminService;
        }


        /// <summary>
        /// Builds the TempData store for each request. When User.Identity is not a CustomIdentity,
        /// the cast yields null and reading Id throws. The catch then falls back to the default MVC
        /// provider, and any exception from the cookie provider's constructor takes the same path.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                var userId = (User.Identity as CustomIdentity).Id;
                return new CookieTempDataProvider(_mapper, _hubs, userId);
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }


        [HttpGet]
        [HubEnforce]
        public ActionResult Index(string id)
        {
            // The route id is the bare hub key, and the services expect the prefixed form, so id
            // "42" becomes "hub/42".
            var userId = (User.Identity as CustomIdentity).Id;
            var hubId = "hub/" + id;

            var model = new UsersModel
            {
                PageSize = 10,
            };
            // Instance administrators skip the TempData ownership check below.
            bool isAdmin = _authService.GetRolesForUser<Instance, Instance.Role>(userId, SettingsUtil.INSTANCE_ID).Contains(Instance.Role.InstanceAdmin);

            if (!isAdmin)
            {
                // An unset nullable flag counts as false, so the ownership check applies unless
                // the server is flagged as enterprise.
                if (!MvcApplication.IsEnterpriseServer.GetValueOrDefault())
                {
                    // Peek reads without marking the entries for removal, so HubIsOwner and
                    // HubName stay available for later requests. A missing name, a missing flag or
                    // a flag that is not "true" sends the user back to the Account page for this
                    // hub.
                    var isOwner = this.TempData.Peek("HubIsOwner");
                    var hubName = this.TempData.Peek("HubName");
                    if (isOwner == null || !Convert.ToBoolean(isOwner.ToString()) || hubName == null)
                    {
                        return RedirectToAction("Index", "Account", new { id });
                    }
                }
            }

            if (!string.IsNullOrEmpty(id))
            {
                //
                // Load the first 10 members of the hub
                //
                var members = _hubs.GetMembers(userId, hubId, model.PageSize, 0, null);
                // GetMembers returns a MemberDto array on success; any other value is treated as
                // an error, and its ToString becomes the message.
                if (!(members is MemberDto[]))
                {
                    this.ModelState.AddModelError("", "There was a problem retrieving the user list. " + members.ToString());
                    return RedirectToAction("Index", "Home", new { id });
                }

                var usersList = _mapper.Map<MemberDto[], RegisteredMember[]>(members as MemberDto[]);

                //
                // If any user profile is not active or does not have password set
                // then get the registration token in case they don't have access to their email
                // and the hub owner wants to send the link some other way
                //
                foreach (var user in usersList)
                {
                    // Tokens come back as "token:<value>". The prefix is stripped so that, for
                    // members who are inactive or have no password, the view can offer the
                    // registration link some other way.
                    if (!user.IsActive || !user.IsPasswordSet)
                    {
                        user.RegistrationToken = _users.GetRegistrationToken(userId, user.UserId).Replace("token:", "");
                    }
                }
                model.Members = usersList;

                //
                // With the total users so the grid has a total paging count
                //
                var memberCount = _hubs.GetMemberCount(userId, hubId, null);
                // A non-int result sets MemberCount to -1 and adds a model error, but the view
                // still renders with the members already loaded.
                if (memberCount != null && memberCount is int)
                {
                    model.MemberCount = (int)memberCount;
                }
                else
                {
                    model.MemberCount = -1;
                    this.ModelState.AddModelError("", "There was a problem retrieving the user list.");
                }
                return View(model);
            }
            else
            {
                // Without a hub id there is no hub to list, so the user goes to the Account page.
                return RedirectToAction("Index", "Account");
            }
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult DeleteUser(string hubId, string userId, string username)
        {
            // Unlike the route id in Index, hubId arrives here already in full service form. The
            // JSON reply is an empty string on success and an error sentence otherwise.
            var currentUserId = (User.Identity as CustomIdentity).Id;
            if (!string.IsNullOrEmpty(hubId))
            {
                // RemoveMembers returns null on success; any other value is its error and is
                // appended to the reply.
                var retval = _hubs.RemoveMembers(currentUserId, hubId, new[] { userId });
                if (retval != null)
                {
                    return Json("There was a problem removing user." + retval.ToString());
                }
                return Json("");
            }
            return Json("There was a problem retrieving the current Hub.");
        }


        [HttpGet]
        [HubEnforce]
        public ActionResult Details()
        {
            var userId = (User.Identity as CustomIdentity).Id;
            // The caller's id is passed as both the acting user and the profile to load.
            var profile = _users.Load(userId, userId);
            return View(profile);
        }


        [HttpGet]
        [HubEnforce]
        public ActionResult AddToHub(string id)
        {
            // Shows the empty form; the post goes to the overload below.
            return View();
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult AddToHub(string id, AddToHubModel model)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    var userId = (User.Identity as CustomIdentity).Id;
                    var hubId = "hub/" + id;

                    // Load returns null when the hub cannot be read; its hub name and member
                    // figures drive the limit check and TempData below.
                    var hub = _hubs.Load(userId, hubId);
                    if (hub == null)
                    {
                        this.ModelState.AddModelError("", "There was a problem loading the hub.");
                        return View(model);
                    }
                    var dto = hub as HubDto;
                    var hubName = dto.Name;

                    // Commas, CRLF and spaces act as separators, semicolons are removed, and empty
                    // entries are dropped, so "ann, bob\r\ncid" gives three names.
                    var userNameArray = model.Usernames.Replace(',', ' ').Replace("\r\n", " ").Replace(";", "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // The limit counts every entered name, including ones that will fail later.
                    // With MemberLimit 20, MemberCount 18 and three names, 20 < 21 rejects the
                    // whole batch before anyone is added.
                    if (dto.MemberLimit < dto.MemberCount + userNameArray.Count())
                    {
                        this.ModelState.AddModelError("", string.Format("Hub member limit ({0}) cannot support {1} new users.", dto.MemberLimit, userNameArray.Count()));

                        return View(model);
                    }

                    // Stored so that Index's Peek check finds the hub name on a later request.
                    TempData["HubName"] = hubName;

                    var userList = new System.Collections.Generic.List<string>();
                    int nAdded = 0;

                    // Add hub users
                    foreach (var m in userNameArray)
                    {
                        // Only a resolved id that starts with "user/" is added. Unresolved names
                        // and failed adds are recorded by the text the user typed. Members are
                        // added one at a time, so one failure does not stop the rest.
                        var userName = _users.ResolveUsername(userId, m);
                        if (userName == null || !userName.StartsWith("user/"))
                        {
                            userList.Add(m);
                        }
                        else
                        {
                            var res = _hubs.AddMembers(userId, hubId, new[] { userName });
                            if (res != null)
                            {
                                userList.Add(m);
                            }
                            else
                            {
                                nAdded++;
                            }
                        }
                    }

                    // Two added with failures "x" and "y" gives "Added 2 users; 2 failed: 'x',
                    // 'y'." The Substring trims the trailing ", " before the period.
                    var status = "Added " + nAdded + " users";
                    if (userList.Count > 0)
                    {
                        status += "; " + userList.Count + " failed: ";
                        foreach (var name in userList)
                        {
                            status += "'" + name + "', ";
                        }
                        status = status.Substring(0, status.Length - 2) + ".";
                    }
                    else
                    {
                        status += ".";
                    }
                    ViewBag.Status = status;
                    return View(model);
                }
                catch
                {
                    // Any exception from the services ends here, and the form is shown again with
                    // a generic error.
                    this.ModelState.AddModelError("", "There was a problem sending the invitations.");
                }
            }
            return View(model);
        }


        [HttpGet]
        [HubEnforce]
        public ActionResult Invite(string id)
        {
            return View();
        }


        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult Invite(string id, UserInviteModel model)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    model.Id = id;
                    // Uses the same separator rules as AddToHub, and the hub limit below counts
                    // every entry in the same way.
                    var addresses = model.EmailAddresses.Replace(',', ' ').Replace("\r\n", " ").Replace(";", "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    var mailMessageList = new System.Collections.Generic.List<MailMessage>();
                    var ok = true;
                    var userId = (User.Identity as CustomIdentity).Id;
                    // The inviter's profile name fills [InviterName] and [AdderName] in the
                    // templates.
                    var userMap = _users.Load(userId, userId);
                    var userDto = userMap as UserDto;
                    if (userDto == null)
                    {
                        ok = false;
                        this.ModelState.AddModelError("", "There was a problem retrieving your info.");
                        return RedirectToAction("Index", "Home", new { id = id });
                    }
                    var userName = userDto.Name;

                    // Get current hub
                    var hubId = "hub/" + id;
                    var hub = _hubs.Load(userId, hubId);
                    if (hub == null)
                    {
                        this.ModelState.AddModelError("", "There was a problem loading the hub.");
                        return View(model);
                    }

                    // The administrator role lets the caller register new accounts even when hub
                    // owners are not allowed to.
                    var isAdmin = _authService.GetRolesForUser<Instance, Instance.Role>(userId, SettingsUtil.INSTANCE_ID).Contains(Instance.Role.InstanceAdmin);
                    var dto = hub as HubDto;
                    var hubName = dto.Name;

                    // Enforce user limits at the hub level
                    if (dto.MemberLimit < dto.MemberCount + addresses.Count())
                    {
                        this.ModelState.AddModelError("", string.Format("Hub member limit ({0}) cannot support {1} new users.", dto.MemberLimit, addresses.Count()));

                        return View(model);
                    }

                    TempData["HubName"] = hubName;

                    // Validate inputs
                    if ((string.IsNullOrEmpty(hubName)) || (string.IsNullOrEmpty(id)))
                    {
                        // The hub name and route id are both needed for template text and links,
                        // so if either is empty the request goes back to Home.
                        return RedirectToAction("Index", "Home");
                    }

                    // Load the registration email template
                    const string settingsId = "user/1";
                    // Both templates are loaded before any address is handled, so a missing
                    // template stops the request before any member is added. settingsId, not the
                    // caller's id, is the acting id for these loads and for the per-address
                    // lookups below.
                    var retval = _adminService.LoadEmailTemplate(settingsId, "email/3");
                    if (!(retval is EmailTemplate))
                    {
                        this.ModelState.AddModelError("", "Unable to load email templates. " + retval.ToString());
                        return View(model);
                    }
                    var passwordEmailTemplate = retval as EmailTemplate;

                    // Load the invite email template
                    retval = _adminService.LoadEmailTemplate(settingsId, "email/1");
                    if (!(retval is EmailTemplate))
                    {
                        this.ModelState.AddModelError("", "Unable to load email templates. " + retval.ToString());
                        return View(model);
                    }
                    var inviteEmailTemplate = retval as EmailTemplate;

                    // Add members if they exist, otherwise invite them via email
                    foreach (var a in addresses)
                    {
                        var address = a.ToLower().Trim();
                        // Addresses are lower-cased and trimmed before lookup. A null result means
                        // no account exists for the address.
                        var uId = _users.ResolveEmail(settingsId, address);
                        // Subject and body start from the registration template; only existing
                        // users who already have a password get the invite template instead.
                        var subject = passwordEmailTemplate.Subject.Replace("[HubName]", hubName);
                        var messageBody = passwordEmailTemplate.Body.Replace("[InviterName]", userName).Replace("[HubName]", hubName)
                            .Replace("[cr]", "\r\n");
                        var token = "";
                        
                        // dtoUser is looked up before any registration, so it stays null for an
                        // address registered in this pass, and that address's link goes to
                        // Activate.
                        var dtoUser = _users.Load(settingsId, uId) as UserDto;

                        // An unknown user counts as having no password.
                        bool isPasswordSet = dtoUser == null ? false : dtoUser.IsPasswordSet;

                        // Existing user
                        if (uId != null)
                        {
                            // A failed add sets ok to false, but the message is still built and
                            // queued.
                            var res = _hubs.AddMembers(userId, hubId, new[] { uId });
                            if (res != null)
                            {
                                ok = false;
                                this.ModelState.AddModelError("", "There was a problem inviting a user: " + res);
                            }

                            // If the user has not created a password yet, send them the reg email
                            if (!isPasswordSet)
                            {
                                var registrationToken = _users.GetRegistrationToken(settingsId, uId);
                                if (!string.IsNullOrEmpty(registrationToken))
                                {
                                    // Appending ":" keeps index 1 valid. "token:abc" becomes
                                    // "token:abc:" and yields "abc", while a value with no colon
                                    // yields "", so no activation link is built.
                                    token = (registrationToken + ":").Split(':')[1];
                                }
                                else
                                {
                                    ok = false;
                                }
                            }
                            // otherwise send an email that added them to the hub
                            else
                            {
                                // The full hub id is URL-encoded so its "/" survives inside the
                                // Account link path.
                                var uri = UriUtil.BASE_URI + "Account/" + HttpUtility.UrlEncode(hubId);
                                subject = inviteEmailTemplate.Subject.Replace("[HubName]", hubName);
                                messageBody = inviteEmailTemplate.Body.Replace("[AdderName]", userName).Replace("[HubName]", hubName)
                                    .Replace("[AddLink]", uri).Replace("[cr]", "\r\n");
                            }
                        }
                        // If new user allowed, register a new user
                        else if (MvcApplication.CanHubOwnersCreateUsers.GetValueOrDefault() || isAdmin)
                        {
                            // On success Register returns a string array of the new user id
                            // followed by the token; any other value is error text.
                            var uuid = _users.Register(settingsId, address);
                            if (uuid is string[])
                            {
                                uId = (uuid as string[])[0];
                                token = (uuid as string[])[1];
                                var res = _hubs.AddMembers(userId, hubId, new[] { uId });
                                if (res != null)
                                {
                                    ok = false;
                                    this.ModelState.AddModelError("", "There was a problem adding a user to your hub ('" + address + "'). " + res);
                                }
                            }
                            else
                            {
                                ok = false;
                                this.ModelState.AddModelError("", "There was a problem registering an email: " + uuid);
                            }
                        }
                        else
                        {
                            ok = false;
                            this.ModelState.AddModelError("", "Unable to invite '" + address + "': new users cannot be created.");
                            continue;
                        }

                        // Send the email
                        var mailMessage = new MailMessage();
                        // The mail is addressed to the normalised address.
                        mailMessage.To.Add(address);
                        mailMessage.Subject = subject;

                        // A non-empty token means the recipient still has to set up the account,
                        // so [InviteLink] gets an activation link: ActivateRegistered for an
                        // active profile, Activate otherwise.
                        if (token != "")
                        {
                            var uri = UriUtil.BASE_URI;
                            if (dtoUser != null && dtoUser.IsActive)
                                uri += "Account/ActivateRegistered?RegisterToken=" + HttpUtility.UrlEncode(token) + "&EmailAddress=" + HttpUtility.UrlEncode(address);
                            else uri += "Account/Activate?RegisterToken=" + HttpUtility.UrlEncode(token) + "&EmailAddress=" + HttpUtility.UrlEncode(address);
                            mailMessage.Body = messageBody.Replace("[InviteLink]", uri);
                        }
                        else
                        {
                            mailMessage.Body = messageBody;
                        }
                        // Messages are only collected here; sending waits until every address has
                        // been handled.
                        mailMessageList.Add(mailMessage);
                    }

                    // One failure anywhere in the loop stops all mail, though members added before
                    // it stay added, and the view shows the collected errors.
                    if (ok)
                    {
                        // The parameterless SmtpClient reads host and sender settings from the
                        // application's mail configuration.
                        using (var netMail = new SmtpClient())
                        {
                            foreach (var message in mailMessageList)
                            {
                                using (message)
                                {
                                    netMail.Send(message);
                                }
                            }
                        }
                        // The model is passed as route values, so its Id reaches InviteSuccess
                        // through the redirect URL.
                        return RedirectToAction("InviteSuccess", model);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions include SMTP errors and addresses that MailMessage.To.Add
                    // rejects; their text is shown to the user.
                    this.ModelState.AddModelError("", "There was a problem sending the invitations. " + ex.Message);
                }
            }
            return View(model);
        }


        [HttpGet]
        public ActionResult InviteSuccess(string id)
        {
            // Rebuilds a model holding only the hub id for the confirmation view.
            return View(new UserInviteModel { Id = id });
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult PageGrid(string hubId, int index, int pageSize, string search)
        {
            // Serves later grid pages and searches with the same mapping and token stripping as
            // Index. hubId arrives in full form, and index goes to GetMembers where Index passes
            // 0.
            var userId = (User.Identity as CustomIdentity).Id;
            if (!string.IsNullOrEmpty(hubId))
            {
                var members = _hubs.GetMembers(userId, hubId, pageSize, index, search);
                if (!(members is MemberDto[]))
                {
                    this.ModelState.AddModelError("", "There was a problem retrieving the user list. " + members.ToString());
                    // Errors come back as a JSON string instead of an array, and the caller has to
                    // tell the two apart.
                    return Json("There was a problem retrieving your data. " + members.ToString());
                }

                var usersList = _mapper.Map<MemberDto[], RegisteredMember[]>(members as MemberDto[]);

                foreach (var user in usersList)
                {
                    if (!user.IsActive || !user.IsPasswordSet)
                    {
                        user.RegistrationToken = _users.GetRegistrationToken(userId, user.UserId).Replace("token:", "");
                    }
                }
                return Json(usersList);
            }
            else
            {
                return Json("There was a problem determining your current Hub. Please restart your session.");
            }
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult OwnerCount(string hubId)
        {
            var userId = (User.Identity as CustomIdentity).Id;
            try
            {
                // Int32.MaxValue as the page size fetches every member in one call so that owners
                // can be counted. If the result is not an enumerable of MemberDto, members is
                // null, Where throws, and the catch reports 1.
                var members = _hubs.GetMembers(userId, hubId, Int32.MaxValue, 0, null) as System.Collections.Generic.IEnumerable<MemberDto>;
                var owners = members.Where(m => m.IsOwner);
                return Json(owners.Count());
            }
            catch
            {
                return Json(1);
            }
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult RemindUser(string hubId, string userId, bool isActive)
        {
            // Resends the registration mail for one member. The client's isActive flag alone picks
            // between ActivateRegistered and Activate, and [InviterName] comes from the identity's
            // Name rather than from a loaded profile.
            try
            {
                var currentUserId = (User.Identity as CustomIdentity).Id;
                var userName = (User.Identity as CustomIdentity).Name;

                var loadResult = _users.Load(currentUserId, userId);
                // Load returns a string on error; any other result is cast to the expected DTO.
                if (loadResult is string)
                {
                    return Json("There was a problem loading the user. " + loadResult.ToString());
                }
                var user = loadResult as UserDto;


                loadResult = _hubs.Load(currentUserId, hubId);
                if (loadResult is string)
                {
                    return Json("There was a problem loading the hub. " + loadResult.ToString());
                }
                var hub = loadResult as HubDto;


                // Unlike Invite, this lookup runs under the caller's id. Stripping "token:" from
                // an empty or prefix-only value leaves "", which is rejected.
                var token = _users.GetRegistrationToken(currentUserId, userId).Replace("token:", "");
                if (string.IsNullOrEmpty(token))
                {
                    return Json("Unable to find the registration token.");
                }

                // Load the registration email template
                const string settingsId = "user/1";
                var retval = _adminService.LoadEmailTemplate(settingsId, "email/3");
                if (!(retval is EmailTemplate))
                {
                    return Json("Unable to load email templates. " + retval.ToString());
                }
                var passwordEmailTemplate = retval as EmailTemplate;


                var subject = passwordEmailTemplate.Subject.Replace("[HubName]", hub.Name);
                var messageBody = passwordEmailTemplate.Body.Replace("[InviterName]", userName).Replace("[HubName]", hub.Name)
                    .Replace("[cr]", "\r\n");

                // Send the email
                using (var mailMessage = new MailMessage())
                using (var netMail = new SmtpClient())
                {
                    mailMessage.To.Add(user.Email);
                    mailMessage.Subject = subject;

                    var uri = UriUtil.BASE_URI;
                    if (isActive)
                        uri += "Account/ActivateRegistered?RegisterToken=" + HttpUtility.UrlEncode(token) + "&EmailAddress=" + HttpUtility.UrlEncode(user.Email);
                    else uri += "Account/Activate?RegisterToken=" + HttpUtility.UrlEncode(token) + "&EmailAddress=" + HttpUtility.UrlEncode(user.Email);
                    mailMessage.Body = messageBody.Replace("[InviteLink]", uri);
                    netMail.Send(mailMessage);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including SMTP errors, comes back as a JSON sentence; an empty
                // string means the mail was sent.
                return Json("Unable to send email. " + ex.Message);
            }
            return Json("");
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult SetPublisher(string hubId, string userId, bool isPublisher)
        {
            try
            {
                var currentUserId = (User.Identity as CustomIdentity).Id;
                // SetPublisher returns null on success or a message describing the failure.
                var hub = _hubs.SetPublisher(currentUserId, hubId, userId, isPublisher);
                if (hub != null)
                {
                    return Json("There was a problem saving your changes. " + hub);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem saving your changes. " + ex.Message);
            }
            return Json("Your change was saved successfully.");
        }


        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult SetOwner(string hubId, string userId, bool isOwner)
        {
            try
            {
                var currentUserId = (User.Identity as CustomIdentity).Id;
                // SetOwner returns null on success or a message describing the failure.
                var hub = _hubs.SetOwner(currentUserId, hubId, userId, isOwner);
                if (hub != null)
                {
                    return Json("There was a problem saving your changes. " + hub);
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem saving your changes. " + ex.Message);
            }
            return Json("Your change was saved successfully.");
        }


        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult UserCount(string hubId, string search)
        {
            var userId = (User.Identity as CustomIdentity).Id;
            if (!string.IsNullOrEmpty(hubId))
            {
                // The filtered total lets the grid page through search results. An int comes back
                // bare in JSON, and anything else comes back as error text.
                var members = _hubs.GetMemberCount(userId, hubId, search);
                if (!(members is int))
                {
                    return Json("There was a problem retrieving your data. " + members.ToString());
                }
                return Json((int)members);
            }
            return Json("There was a problem with your session.");
        }

    }
}
