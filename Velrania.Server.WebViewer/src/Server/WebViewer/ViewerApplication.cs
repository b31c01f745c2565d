/*
 * Boots the Web API site. On start it registers routes and the request buffering policy, loads
 * every AutoMapper profile, then builds an Autofac container and makes it the Web API dependency
 * resolver. The container gets the modules, the API controllers, the filter provider and an
 * ICacheClient chosen from app settings, or a NullCacheClient when caching is off. The container
 * lives as long as the application and is disposed with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web;
using System.Web.Security;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.Hosting;
using System.Web.Http.WebHost;
using Autofac;
using Autofac.Integration.WebApi;
using AutoMapper;
using Velrania.Server.Core;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Services;
using Velrania.Server.Web.Cache;
using Newtonsoft.Json;
using Raven.Client;
using ServiceStack.CacheAccess;
using ServiceStack.CacheAccess.Memcached;
using ServiceStack.CacheAccess.Providers;
using ServiceStack.Configuration;
using ServiceStack.Text;
using StackExchange.Redis;

namespace Velrania.Server.WebViewer
{
    /// <summary>
    /// Application_Start runs once per app domain; the container is held statically so that
    /// Application_End can release it.
    /// </summary>
    public class ViewerApplication : HttpApplication
    {
        /// <summary>
        /// Assigned in RegisterComponents; null before start and again after Application_End.
        /// </summary>
        private static IContainer _container;
        /// <summary>
        /// Cache lifetime that other code in this assembly can read; it stays 60 unless caching is
        /// enabled, in which case cache.interval replaces it.
        /// </summary>
        internal static int CacheTimeout = 60;

        protected void Application_Start()
        {
            WebViewerConfig.Register(GlobalConfiguration.Configuration);
			// NoBufferPolicySelector streams request bodies for the uploading controller instead
			// of buffering them.
			GlobalConfiguration.Configuration.Services.Replace(typeof(IHostBufferPolicySelector), new NoBufferPolicySelector());

            AutoMapperConfiguration.Configure();

            RegisterComponents();
        }

        protected void Application_End()
        {
            // Setting the field to null after disposal makes a second call skip the container.
            if (_container != null)
            {
                _container.Dispose();
                _container = null;
            }
        }

        /// <summary>
        ///     Registers the components.
        /// </summary>
        private void RegisterComponents()
        {
            var builder = new ContainerBuilder();

            // Loads every Autofac module found in the assembly that declares ModuleRegistration.
            builder.RegisterAssemblyModules<ModuleRegistration>(typeof (ModuleRegistration).Assembly);
            // Registers the API controllers in this assembly so that the resolver can construct
            // them with their dependencies.
            builder.RegisterApiControllers(Assembly.GetExecutingAssembly());
            builder.RegisterWebApiFilterProvider(GlobalConfiguration.Configuration);

            // Register caching client
            bool cachingEnabled = ConfigUtils.GetAppSetting<bool>("cache.enabled", false);
            // Each setting has a default (cache.enabled false, cache.interval 60, cache.type
            // memory), so a config without these keys takes the NullCacheClient branch.
            if (cachingEnabled)
            {
                CacheTimeout = ConfigUtils.GetAppSetting<int>("cache.interval", 60);

                var cacheType = ConfigUtils.GetAppSetting("cache.type", "memory");
                // Matching is exact and case-sensitive, so a value such as Redis matches no case
                // and this switch registers nothing.
                switch (cacheType)
                {
                    case "memory":
                        builder.RegisterType<MemoryCacheClient>().As<ICacheClient>().SingleInstance();
                        break;
                    case "memcached":
                        var cacheServers = ConfigUtils.GetListFromAppSetting("cache.memcached.servers");
                        // The memcached client is registered only when the server list setting
                        // yields a list; the closure captures that list.
                        if (cacheServers != null)
                        {
                            builder.Register(c => new MemcachedClientCache(cacheServers)).As<ICacheClient>().SingleInstance();
                        }

                        break;
                    case "azure":
                        // The lambda runs when ICacheClient is first resolved, not here, so the
                        // Azure settings are read then; SingleInstance keeps that one client for
                        // the life of the container.
                        builder.Register(c =>
                        {
                            var cacheName = ConfigUtils.GetAppSetting("cache.azure.cachename", null);
                            var cacheRole = ConfigUtils.GetAppSetting("cache.azure.role", null);
                            var cacheEndpoint = ConfigUtils.GetAppSetting("cache.azure.endpoint", null);
                            var cacheAuthToken = ConfigUtils.GetAppSetting("cache.azure.authtoken", null);
                            return new AzureCacheClient(cacheName, cacheRole, cacheEndpoint, cacheAuthToken);
                        }).As<ICacheClient>().SingleInstance();

                        break;
                    case "redis":
                        builder.Register(c =>
                        {
                            // Registration is deferred the same way here: the Redis connection
                            // opens on first resolve and is reused afterwards.
                            var options = new ConfigurationOptions();
                            var endpoints = ConfigUtils.GetListFromAppSetting("cache.redis.endpoints");
                            foreach (var endpoint in endpoints)
                            {
                                // Each list entry is parsed into its own EndPoint, so the setting
                                // names one server per item.
                                options.EndPoints.Add(EndPointCollection.TryParse(endpoint));
                            }

                            var password = ConfigUtils.GetAppSetting("cache.redis.password");
                            var ssl = ConfigUtils.GetAppSetting<bool>("cache.redis.ssl", false);

                            options.ClientName = "DESWEB";
                            // With AbortOnConnectFail off, Connect returns even when no server
                            // answers, and the multiplexer keeps retrying in the background.
                            options.AbortOnConnectFail = false;
                            // An empty password setting leaves Password unset instead of sending
                            // an empty one.
                            if (!string.IsNullOrEmpty(password))
                            {
                                options.Password = password;
                            }
                            options.Ssl = ssl;
                            options.SyncTimeout = 10000; // 10 seconds

                            var connection = ConnectionMultiplexer.Connect(options);
                            return new RedisCacheClient(connection);
                        }).As<ICacheClient>().SingleInstance();

                        break;
                }
            }
            else
            {
                // Caching is off here; NullCacheClient keeps ICacheClient resolvable.
                builder.RegisterType<NullCacheClient>().As<ICacheClient>().SingleInstance();
            }

            // DependencyInjection for Controllers
            _container = builder.Build();
            // From this point Web API creates controllers and filters through this container.
            GlobalConfiguration.Configuration.DependencyResolver = new AutofacWebApiDependencyResolver(_container);
        }

        /// <summary>
        ///     Releases all resources used by the <see cref="Velrania.Server.WebViewer.ViewerApplication" />
        ///     object.
        /// </summary>
        /// <filterpriority>2</filterpriority>
        public override sealed void Dispose()
        {
            // This is the standard dispose pattern: SuppressFinalize stops a later finalizer pass
            // once the resources are released.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The base HttpApplication cleanup runs only on the disposing path.
                base.Dispose();
            }
        }
    }

    /// <summary>
    /// A web-host policy that turns off request buffering for one controller and keeps the defaults
    /// for everything else.
    /// </summary>
    public class NoBufferPolicySelector : WebHostBufferPolicySelector
    {
        /// <summary>
        ///     Determines whether host should use buffered input stream
        /// </summary>
        /// <param name="hostContext">host context</param>
        /// <returns>true if the host should use a buffered input stream</returns>
        public override bool UseBufferedInputStream(object hostContext)
        {
            // The cast yields null for any host context that is not an HttpContextBase, and such
            // requests fall through to buffering.
            var context = hostContext as HttpContextBase;
            // The routed controller name is compared without regard to case, so Uploading and
            // UPLOADING both match.
            if (context != null && string.Equals(context.Request.RequestContext.RouteData.Values["controller"].ToString(),
                "uploading", StringComparison.InvariantCultureIgnoreCase))
            {
                // Without buffering, the controller reads the upload as a stream instead of the
                // host loading it into memory first.
                return false;
            }
            return true;
        }
        /// <summary>
        ///     Determines whether host should use buffered output stream
        /// </summary>
        /// <param name="response">Http Response message</param>
        /// <returns>true if the host should use a buffered output stream</returns>
        public override bool UseBufferedOutputStream(HttpResponseMessage response)
        {
            // Output buffering is left to the base policy.
            return base.UseBufferedOutputStream(response);
        }
    }

    /// <summary>
    ///     Class AutoMapperConfiguration. This class cannot be inherited.
    /// </summary>
    public static class AutoMapperConfiguration
    {
        /// <summary>
        ///     Configures this instance.
        /// </summary>
        public static void Configure()
        {
            // Profiles are added to the static Mapper.Configuration inside the initialize
            // callback.
            Mapper.Initialize(x => GetConfiguration(Mapper.Configuration));
        }

        /// <summary>
        ///     Gets the configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        private static void GetConfiguration(IConfiguration configuration)
        {
            // Collects every type assignable to Profile from this assembly and from the Core
            // assembly that holds Core.AutoMapperConfiguration.
            IEnumerable<Type> types = typeof (ViewerApplication).Assembly.GetTypes().Where(
                x => typeof (Profile).IsAssignableFrom(x))
                .Concat(typeof(Core.AutoMapperConfiguration).Assembly.GetTypes().Where(
                x => typeof(Profile).IsAssignableFrom(x)));

            foreach (Type type in types)
            {
                // Each profile is created through its parameterless constructor, so every profile
                // type needs one.
                configuration.AddProfile(Activator.CreateInstance(type) as Profile);
            }
        }
    }
}
