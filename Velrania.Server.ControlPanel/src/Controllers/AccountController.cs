/*
 * Sign-in and the account pages: LogOn checks the user name and password with the provider the
 * instance's sign-in type names, generates an authentication token and issues the forms ticket
 * whose user data the VelraniaAuthorize gate checks; LogOff removes the token and the ticket.
 * Index is the lobby: the user's hubs, and the pages of the hub chosen. Activate finishes a
 * registration from the mailed link, ActivateRegistered sets the first password of an active
 * account, and ResetPassword sets a new one from the reset link. The anonymous actions act as
 * the built-in administrator, each after checking the token the link carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;
using AutoMapper;
using Raven.Client;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;

namespace Velrania.Server.ControlPanel.Controllers
{
    public class AccountController : Controller
    {
        /// <summary>
        /// Passed as the acting user id to every IUserService call in Activate and SetPassword.
        /// </summary>
        private const string SuperUser = "user/1";
        /// <summary>
        /// Lazy means a provider is constructed only when ResolveProvider's choice has its Value
        /// read.
        /// </summary>
        private readonly IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> _providers;
        private readonly IDocumentStore _store;
        private readonly IAuthenticationTokenService _tokens;
        private readonly IUserService _users;
        private readonly IHubService _hubs;
        private readonly IAuthorizationService _auth;
        private readonly IMappingEngine _mapper;

        public AccountController(IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> providers, IDocumentStore store, IAuthenticationTokenService tokens, IUserService users, IHubService hubs, IAuthorizationService auth, IMappingEngine mapper)
        {
            _providers = providers;
            _store = store;
            _tokens = tokens;
            _users = users;
            _hubs = hubs;
            _auth = auth;
            _mapper = mapper;
        }

        /// <summary>
        /// Temp data goes through a cookie keyed by the signed-in user's id. It uses an empty id
        /// when there is no user or the identity is not a CustomIdentity.
        /// </summary>
        protected override ITempDataProvider CreateTempDataProvider()
        {
            var identity = User == null ? null : User.Identity as CustomIdentity;
            return new CookieTempDataProvider(_mapper, _hubs, identity == null ? "" : identity.Id);
        }

        [HttpGet]
        public ActionResult LogOn(string returnUrl)
        {
            // Kept in ViewBag so every redisplayed form posts the return URL again.
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult LogOn(string userName, string password, string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                ModelState.AddModelError("", "Enter your user name and password.");
                return View();
            }
            string token = null;
            try
            {
                // ResolveProvider picks a provider from the user name. If it returns null, token
                // stays null and the attempt ends with the generic error below.
                var provider = AuthenticationUtil.ResolveProvider(_providers, _store, userName);
                // Authenticate takes userName by ref, so the provider may rewrite it. The
                // rewritten name is then used for the token, the identity and the ticket.
                if (provider != null && provider.Value.Authenticate(ref userName, password.ToSecureString(), null, null))
                    token = _tokens.Generate(userName);
            }
            catch (AccountLockedOutException)
            {
                ModelState.AddModelError("", "The account is locked.");
                return View();
            }
            // The new token is resolved back to a user id. A failed check and an unknown id both
            // end in the same message, so the page does not reveal which part was wrong.
            var id = token == null ? null : _tokens.ResolveUserId(token);
            if (string.IsNullOrEmpty(id))
            {
                ModelState.AddModelError("", "The user name or password is incorrect.");
                return View();
            }
            var identity = new CustomIdentity { Id = id, Token = token, Name = userName };
            // Version 1 and non-persistent, expiring after the configured forms timeout from now.
            // The identity travels as JSON in the ticket's user data.
            var ticket = new FormsAuthenticationTicket(1, userName, DateTime.Now, DateTime.Now.Add(FormsAuthentication.Timeout), false, new JavaScriptSerializer().Serialize(identity));
            // The cookie has no expiry, so it lasts for the browser session. It is encrypted with
            // the forms settings and hidden from scripts.
            Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket)) { HttpOnly = true, Path = FormsAuthentication.FormsCookiePath });
            // Only a local URL is followed. An absolute URL to another host, or no URL, leads to
            // Index.
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction("Index");
        }

        public ActionResult LogOff()
        {
            var identity = User == null ? null : User.Identity as CustomIdentity;
            // For an anonymous caller or a ticket without a token, only the sign-out and redirect
            // run.
            if (identity != null && !string.IsNullOrEmpty(identity.Token))
                _tokens.Remove(identity.Token);
            FormsAuthentication.SignOut();
            return RedirectToAction("LogOn");
        }

        [VelraniaAuthorize, HttpGet]
        public ActionResult Index(string id)
        {
            // The identity must be a CustomIdentity such as LogOn builds; the cast gives null
            // otherwise.
            var userId = (User.Identity as CustomIdentity).Id;
            var hubs = CookieManager.LoadMyHubs(_mapper, _hubs, userId);
            // Admin rights are read from the user's roles on the single instance document.
            ViewBag.IsAdmin = _auth.GetRolesForUser<Instance, Instance.Role>(userId, SettingsUtil.INSTANCE_ID).Contains(Instance.Role.InstanceAdmin);
            if (!string.IsNullOrEmpty(id))
            {
                // Accepts both forms: "5" becomes "hub/5" and "hub/5" stays. An id not among the
                // user's hubs leaves ViewBag.Hub null.
                var hubId = id.StartsWith("hub/") ? id : "hub/" + id;
                ViewBag.Hub = hubs.FirstOrDefault(x => x.Id == hubId);
            }
            return View(hubs);
        }

        [HttpGet]
        public ActionResult Activate(string registerToken, string emailAddress)
        {
            ViewBag.RegisterToken = registerToken;
            return View(new CreateRegisteredModel { EmailAddress = emailAddress });
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Activate(string registerToken, CreateRegisteredModel model, ResetPasswordModel password)
        {
            // The register token is echoed so a redisplayed form keeps it.
            ViewBag.RegisterToken = registerToken;
            if (ModelState.IsValid)
            {
                var user = new UserDto { Username = model.CreateRegisteredUserName, Email = model.EmailAddress, Name = model.FullName };
                // Activate returns null on success, otherwise the error text shown on the form.
                var result = _users.Activate(SuperUser, registerToken, model.EmailAddress, password.ResetNewPassword, user);
                // Success leads to the sign-in page; the new user is not signed in here.
                if (result == null)
                    return RedirectToAction("LogOn");
                ModelState.AddModelError("", result);
            }
            return View(model);
        }

        [HttpGet]
        public ActionResult ActivateRegistered(string registerToken, string emailAddress)
        {
            return View(new ResetPasswordModel { ResetToken = registerToken, Email = emailAddress });
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult ActivateRegistered(ResetPasswordModel model)
        {
            // Checked against the registration token, redisplaying the ActivateRegistered view.
            return SetPassword(model, _users.GetRegistrationToken, "ActivateRegistered");
        }

        [HttpGet]
        public ActionResult ResetPassword(string token, string email)
        {
            return View(new ResetPasswordModel { ResetToken = token, Email = email });
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult ResetPassword(ResetPasswordModel model)
        {
            // Checked against the password reset token, redisplaying the ResetPassword view.
            return SetPassword(model, _users.GetPasswordResetToken, "ResetPassword");
        }

        // The link's token must be the one stored for the account of that e-mail address. A reset
        // token is renewed once used, so a link sets a password only once.
        private ActionResult SetPassword(ResetPasswordModel model, Func<string, string, string> storedToken, string view)
        {
            if (ModelState.IsValid)
            {
                // The address is lower-cased and trimmed before lookup, so case and surrounding
                // spaces do not matter.
                var userId = string.IsNullOrEmpty(model.Email) ? null : _users.ResolveEmail(SuperUser, model.Email.ToLower().Trim());
                // Stored tokens carry a "token:" prefix, so a link token "abc" matches the stored
                // "token:abc". Every failure gives the same message.
                if (userId == null || string.IsNullOrEmpty(model.ResetToken) || storedToken(SuperUser, userId) != "token:" + model.ResetToken)
                {
                    model.Status = "The link is not valid.";
                }
                else
                {
                    // SetPassword returns null on success, otherwise an error message that becomes
                    // the status.
                    model.Status = _users.SetPassword(SuperUser, userId, model.ResetNewPassword);
                    // Only a successful reset renews its token; ActivateRegistered leaves the
                    // registration token as it is.
                    if (model.Status == null && view == "ResetPassword")
                        _users.ResetPassword(SuperUser, userId);
                    model.Status = model.Status ?? "Your password has been set.";
                    // Once the token check passes, the inputs are hidden whether SetPassword
                    // succeeded or reported an error.
                    model.HideInput = true;
                }
            }
            return View(view, model);
        }
    }
}
