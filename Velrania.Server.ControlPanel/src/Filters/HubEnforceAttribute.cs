/*
 * For pages of one hub (the route id is the hub key without "hub/"): the signed-in user must see
 * that hub, and the hub's name and the user's role in it are put in TempData as Home.SetHub puts
 * them, with the hub remembered as the user's last one. A hub the user cannot see sends the user
 * back to the Account page.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using AutoMapper;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.ControlPanel.Filters
{
    public class HubEnforceAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var id = filterContext.ActionParameters.ContainsKey("id") ? filterContext.ActionParameters["id"] as string : null;
            var identity = filterContext.HttpContext.User.Identity as CustomIdentity;
            if (string.IsNullOrEmpty(id) || identity == null)
                return;
            var hubId = "hub/" + id;
            var hub = CookieManager.LoadMyHubs(DependencyResolver.Current.GetService<IMappingEngine>(), DependencyResolver.Current.GetService<IHubService>(), identity.Id)
                .FirstOrDefault(x => x.Id == hubId);
            if (hub == null)
            {
                filterContext.Result = new RedirectToRouteResult(new System.Web.Routing.RouteValueDictionary(new { controller = "Account", action = "Index", id = "" }));
                return;
            }
            var tempData = filterContext.Controller.TempData;
            tempData["HubName"] = hub.Name;
            tempData["HubIsOwner"] = hub.MyRole == "Owner";
            tempData["HubIsPublisher"] = hub.MyRole == "Publisher";
            CookieManager.Set(filterContext.HttpContext.Response, CookieManager.LastHubID, hubId, identity.Id, DateTime.Now.AddMinutes(20160));
        }
    }
}
