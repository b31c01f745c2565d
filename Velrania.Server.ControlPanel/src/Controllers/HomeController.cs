/*
 * Picks the current hub for the signed-in user. SetHub finds hubId among the hubs returned by
 * CookieManager.LoadMyHubs. It stores that hub's name and the owner and publisher flags in
 * TempData, which is backed by the cookie provider from CreateTempDataProvider. It writes the
 * LastHubID cookie and redirects to Index, which forwards to the Account controller. An unknown
 * hub or a failed load ends in LogOff, and IsLoggedIn answers with a JSON boolean.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Velrania.Server.Core;
using AutoMapper;
using Autofac;
using NLog;
using System.Linq;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.ControlPanel.Filters;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.ControlPanel.Controllers
{
    [VelraniaAuthorize]
    public class HomeController : Controller
    {
        public IAuthorizationService _auth { get; set; }
        public IUserService _user { get; set; }
        public IHubService _hubs { get; set; }
        public IMappingEngine _mapper { get; set; }

        public HomeController(IAuthorizationService auth, IUserService user, IHubService hub, IMappingEngine mapper)
        {
            _auth = auth;
            _user = user;
            _hubs = hub;
            _mapper = mapper;
        }

        // Sets our custom temp data provider which keeps values in cookies.
        protected override ITempDataProvider CreateTempDataProvider()
        {
            // There is no try/catch here, so an empty id is passed on when there is no user or the
            // identity is not a CustomIdentity.
            var id = "";
            if (User != null && User.Identity is CustomIdentity)
            {
                id = (User.Identity as CustomIdentity).Id;
            }
            return new CookieTempDataProvider(_mapper, _hubs, id);
        }
        

        [HubEnforce]
        [HttpGet]
        public ActionResult Index(string id)
        {
            return RedirectToAction("Index", "Account", new { id });
        }

        [HttpGet]
        public ActionResult SetHub(string hubId)
        {
            var username = (User.Identity as CustomIdentity).Id;

            IEnumerable<HubDto> hubs;
            try
            {
                // Any exception while loading is treated the same as having no hubs, which leads
                // to the LogOff redirect below.
                hubs = CookieManager.LoadMyHubs(_mapper, _hubs, username);
            }
            catch
            {
                hubs = null;
            }
            if (hubs != null)
            {
                var hub = hubs.FirstOrDefault(x => x.Id == hubId);
                if (hub != null)
                {
                    TempData["HubName"] = hub.Name;

                    // The same variable holds the Owner check first and is then reused for the
                    // Publisher check.
                    var output = _auth.IsInRole<Hub>(username, Hub.Role.Owner, hub.Id);
                    TempData["HubIsOwner"] = output;
                    output = _auth.IsInRole<Hub>(username, Hub.Role.Publisher, hub.Id);
                    TempData["HubIsPublisher"] = output;

                    // 20160 minutes is 14 days, counted from the server's local time.
                    CookieManager.Set(Response, CookieManager.LastHubID, hubId, username, DateTime.Now.AddMinutes(20160));

                    // Replace removes every "hub/" in the id, so "hub/42" is passed on as "42".
                    return RedirectToAction("Index", new { id = hubId.Replace("hub/", "") });
                }
            }
            return RedirectToAction("LogOff", "Account");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public JsonResult IsLoggedIn()
        {
            // An unauthenticated request answers false before the identity cast is tried.
            if (User.Identity.IsAuthenticated == false)
            {
                return Json(false);
            }
            try
            {
                var username = (User.Identity as CustomIdentity).Id;
                // If the identity is not a CustomIdentity, the cast gives null and reading Id
                // throws; the catch then answers false.
                if (!string.IsNullOrEmpty(username))
                {
                    return Json(true);
                }
            }
            catch
            {
                return Json(false);
            }
            return Json(false);
        }
    }
}
