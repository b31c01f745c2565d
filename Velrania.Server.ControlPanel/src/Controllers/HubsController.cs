/*
 * Manages hubs from the control panel. Index only serves the identity "user/1" and sends everyone
 * else to the Account index. It lists the hubs from CookieManager.LoadMyHubs and fills each hub's
 * Owners from its member list. PageHubs filters the same list by name, ignoring case, and returns
 * one page of it. Update, Create and Delete answer in JSON, where an empty string means success
 * and any other text is an error; Delete instead answers with a success sentence. Delete also
 * requires the caller's password, checked by the authentication provider resolved for that
 * username.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Autofac;
using NLog;
using Velrania.Server.Core;
using AutoMapper;
using Velrania.Server.ControlPanel.Models;
using System.Web.Security;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Dto;
using Raven.Client;
using Velrania.Server.Core.Util;

namespace Velrania.Server.ControlPanel.Controllers
{
    [VelraniaAuthorize]
    public class HubsController : Controller
    {
        private readonly IUserService _users;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;
        private readonly IAuthorizationService _authService;
        private readonly IInstanceService _instance;
        /// <summary>
        /// These are lazily created authentication providers with metadata.
        /// AuthenticationUtil.ResolveProvider uses them together with _store to pick the provider
        /// for a given username.
        /// </summary>
        private readonly IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> _providers;
        private readonly IDocumentStore _store;

        public HubsController(IUserService users, IHubService hubs, IMappingEngine mapper, IAuthorizationService authService, IInstanceService instance, IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> providers, IDocumentStore store)
        {
            _users = users;
            _hubs = hubs;
            _mapper = mapper;
            _authService = authService;
            _instance = instance;
            _providers = providers;
            _store = store;
        }

        // Sets our custom temp data provider which keeps values in cookies.
        protected override ITempDataProvider CreateTempDataProvider()
        {
            try
            {
                return new CookieTempDataProvider(_mapper, _hubs, (User.Identity as CustomIdentity).Id);
            }
            catch
            {
                return base.CreateTempDataProvider();
            }
        }

        [HttpGet]
        public ActionResult Index()
        {
            var username = (User.Identity as CustomIdentity).Id;
            if (username != "user/1")
            {
                return RedirectToAction("Index", "Account");
            }
            
            var hubs = CookieManager.LoadMyHubs(_mapper, _hubs, username);
            if (hubs.Count < 1)
            {
                RedirectToAction("Index", "Account");
            }

            // load all hub owners
            foreach (var hub in hubs)
            {
                // A page size of int.MaxValue and an offset of 0 fetch all members in one call. A
                // result that is not an IEnumerable<MemberDto> leaves that hub's Owners unchanged.
                var output = _hubs.GetMembers(username, hub.Id, int.MaxValue, 0, null);
                if (output is IEnumerable<MemberDto>)
                {
                    hub.Owners = (output as IEnumerable<MemberDto>).Where(m => m.IsOwner == true).ToList();
                }
            }
            return View(hubs);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public JsonResult PageHubs(int index, int pageSize, string search)
        {
            var username = (User.Identity as CustomIdentity).Id;
            var hubs = CookieManager.LoadMyHubs(_mapper, _hubs, username);
            if (hubs.Count < 1)
            {
                return Json("There was a problem retrieving your data. " + hubs.ToString());
            }

            // A null or empty search becomes "", and Contains matches "" in every name, so no
            // search simply pages through all hubs.
            var searchString = string.IsNullOrEmpty(search) ? "" : search;

            // index is a zero-based page number. For example, index 2 with pageSize 10 skips 20
            // hubs and returns up to 10.
            var matchingHubs = hubs.Where(o => o.Name.ToLower().Contains(searchString.ToLower())).Skip(index * pageSize).Take(pageSize).ToList();
            return Json(matchingHubs);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public JsonResult Update(string hubId, string name, int memberLimit, int publisherLimit)
        {
            try
            {
                var username = (User.Identity as CustomIdentity).Id;

                // Rename and AdjustLimits return null on success. If AdjustLimits fails, the
                // rename has already been applied.
                var output = _hubs.Rename(username, hubId, name);
                if (output != null)
                {
                    return Json("There was a problem updating the hub name. " + output.ToString());
                }

                output = _hubs.AdjustLimits(username, hubId, memberLimit, publisherLimit);
                if (output != null)
                {
                    return Json("There was a problem adjusting the hub limits. " + output.ToString());
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem updating the hub. " + ex.Message);
            }

            return Json("");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public JsonResult Create(string hubId, string name, string owner, int memberLimit, int publisherLimit)
        {
            var adminUsername = (User.Identity as CustomIdentity).Id;
            var ownerUsername = adminUsername;

            // The caller counts as admin when it holds InstanceAdmin on the instance
            // SettingsUtil.INSTANCE_ID. The flag is also kept in the cookie-backed TempData.
            var isAdmin = _authService.GetRolesForUser<Instance, Instance.Role>(adminUsername, SettingsUtil.INSTANCE_ID).Contains(Instance.Role.InstanceAdmin);
            TempData["IsAdmin"] = isAdmin;

            var hub = new HubDto();
            hub.Name = name;

            var output = "";

            // On an enterprise server, or for an instance admin, an owner must be given and
            // resolved; otherwise the caller becomes the owner. GetValueOrDefault treats an unset
            // flag as false.
            if(MvcApplication.IsEnterpriseServer.GetValueOrDefault() || isAdmin)
            {
                if (string.IsNullOrEmpty(owner))
                {
                    output += " Missing hub owner username.";
                    return Json(output);
                }

                // ResolveUsername turns the entered owner into a user id, and an empty result
                // means no matching user was found.
                ownerUsername = _users.ResolveUsername("user/1", owner);
                if (string.IsNullOrEmpty(ownerUsername))
                {
                    output += " Can't find hub owner username.";
                    return Json(output);
                }
            }
 
            var result = _hubs.Create("user/1", ownerUsername, hub, memberLimit, publisherLimit);
            // Create returns a HubDto on success; for any other result, its text is returned as
            // the error.
            if (!(result is HubDto))
            {
                output += result.ToString();
                return Json(output);
            }

            return Json("");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public JsonResult Delete(DeleteHubConfirmationModel model)
        {
            try
            {
                var username = (User.Identity as CustomIdentity).Id;

                var output = _users.Load("user/1", username);

                // If Load returns something other than a UserDto, the as cast gives null, reading
                // Username throws, and the catch below reports the failure.
                var adminUsername = (output as UserDto).Username;

                var providerSvc = AuthenticationUtil.ResolveProvider(_providers, _store, adminUsername);
                var provider = providerSvc.Value;

                // The username is passed by ref, so the provider may change it. The last two
                // arguments are passed as null.
                var response = provider.Authenticate(ref adminUsername, model.Password, null, null);
                if (response == false)
                {
                    return Json("There was a problem deleting hub; incorrect admin password.");
                }

                // The delete runs as the signed-in user's id, whereas the user load above ran as
                // "user/1".
                output = _hubs.Delete(username, model.HubId);
                if (output != null)
                {
                    return Json("There was a problem deleting hub. " + output.ToString());
                }
            }
            catch (Exception ex)
            {
                return Json("There was a problem deleting hub. " + ex.Message);
            }

            return Json("Hub was successfully deleted."); 
        }
    }
}
