/*
 * The control panel's application (Global.asax): routes, the Autofac container over the core
 * library's modules as MVC's dependency resolver (filters get their properties injected), the
 * AutoMapper maps of the panel's models, SecureString binding, and the signed-in user from the
 * forms ticket as a CustomIdentity. The edition and sign-in settings are read from the instance
 * document's settings of the same names, the upload limits from the application's appSettings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using System.Web.Security;
using Autofac;
using Autofac.Integration.Mvc;
using AutoMapper;
using Velrania.Server.ControlPanel.Attributes;
using Velrania.Server.ControlPanel.Models;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.ControlPanel
{
    public class MvcApplication : HttpApplication
    {
        /// <summary>
        /// Set in Application_Start, so the settings properties below work only after it has run.
        /// </summary>
        private static IContainer _container;

        public static string AuthType
        {
            // A missing setting gives Const.AUTHTYPE_DEFAULT.
            get { return Setting(Const.AUTHTYPE_ID) ?? Const.AUTHTYPE_DEFAULT; }
        }

        public static bool? IsEnterpriseServer
        {
            // Null when the setting is missing or is text bool.TryParse rejects, and "true" or
            // "False" parse.
            get { return Flag(Setting(Const.IS_PREMESIS_ID)); }
        }

        public static bool? CanHubOwnersCreateUsers
        {
            get { return Flag(Setting(Const.CAN_HUB_OWNERS_CREATE_USERS_ID)); }
        }

        public static int? MaximumBrandFileSize
        {
            get { return Size("MaximumBrandFileSize"); }
        }

        public static int? MaximumMapFileSize
        {
            get { return Size("MaximumMapFileSize"); }
        }

        private static string Setting(string key)
        {
            string value;
            // Every property read calls Load on the service, and this class keeps no value.
            var settings = _container.Resolve<IInstanceService>().Load().Settings;
            return settings != null && settings.TryGetValue(key, out value) ? value : null;
        }

        private static bool? Flag(string value)
        {
            bool flag;
            return bool.TryParse(value, out flag) ? flag : (bool?)null;
        }

        private static int? Size(string key)
        {
            int size;
            // A missing key or text such as "5mb" fails TryParse, so the limit is null.
            return int.TryParse(ConfigurationManager.AppSettings[key], out size) ? size : (int?)null;
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Account/{hub id}, as the links mailed to members added to a hub are built.
            routes.MapRoute("AccountHub", "Account/hub/{id}", new { controller = "Account", action = "Index" });
            // MVC anchors the constraint to the whole segment: "Account/42" reaches Account.Index
            // with id 42, while "Account/Settings" fails it and falls to Default as action
            // Settings.
            routes.MapRoute("AccountId", "Account/{id}", new { controller = "Account", action = "Index" }, new { id = @"hub.*|\d+" });
            // The first matching route wins, so both Account routes must stay above this one.
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Account", action = "Index", id = UrlParameter.Optional });
        }

        protected void Application_Start()
        {
            AutoMapperConfiguration.Configure();
            Mapper.CreateMap<MemberDto, RegisteredMember>();
            // HubDto to MyHubDto is the map that LoadMyHubs asks for.
            Mapper.CreateMap<HubDto, MyHubDto>();
            Mapper.CreateMap<UserGroupDto, MyUserGroupDto>();

            var builder = new ContainerBuilder();
            builder.RegisterAssemblyModules<Velrania.Server.ModuleRegistration>(typeof(Velrania.Server.ModuleRegistration).Assembly);
            // PropertiesAutowired fills controllers' public properties from the container as well
            // as their constructors.
            builder.RegisterControllers(typeof(MvcApplication).Assembly).PropertiesAutowired();
            builder.RegisterFilterProvider();
            _container = builder.Build();
            // From here DependencyResolver.Current resolves from Autofac, which
            // HubEnforceAttribute relies on to get its services.
            DependencyResolver.SetResolver(new AutofacDependencyResolver(_container));

            ModelBinders.Binders.Add(typeof(SecureString), new SecureStringModelBinder());
            GlobalFilters.Filters.Add(new HandleErrorAttribute());
            RegisterRoutes(RouteTable.Routes);
        }

        protected void Application_PostAuthenticateRequest(object sender, EventArgs e)
        {
            var cookie = Request.Cookies[FormsAuthentication.FormsCookieName];
            // With no forms cookie, Context.User stays as earlier stages set it.
            if (cookie == null || string.IsNullOrEmpty(cookie.Value))
                return;
            FormsAuthenticationTicket ticket;
            try
            {
                ticket = FormsAuthentication.Decrypt(cookie.Value);
            }
            catch (Exception)
            {
                // A cookie that fails to decrypt is ignored, leaving the request signed out here.
                return;
            }
            if (ticket == null || ticket.Expired || string.IsNullOrEmpty(ticket.UserData))
                return;
            // The user data is JSON with Id, Token and Name, and a missing Id leaves
            // IsAuthenticated false.
            var identity = new JavaScriptSerializer().Deserialize<CustomIdentity>(ticket.UserData);
            // The role list is empty, so role checks on this principal fail, and hub roles come
            // from LoadMyHubs instead.
            Context.User = new GenericPrincipal(identity, new string[0]);
        }
    }
}
