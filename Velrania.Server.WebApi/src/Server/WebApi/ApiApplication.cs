/*
 * Boots the web application. Start configures AutoMapper from every Profile it finds, then builds
 * one Autofac container from the assembly modules, optional performance counters and a cache
 * client. It then passes the container to the host configuration through an adapter. LogToServer
 * resolves services from the container and Dispose releases it, so both depend on Start having run
 * first. RegisterCache also sets the shared static CacheTimeout, and ValidateRequest answers a DTO
 * that fails its validator with status 400.
 */
#region using

using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Web.Cache;
using Velrania.Server.WebApi.Services;
using V1 = Velrania.Shared.Models.Dto.v1;
using V2 = Velrania.Shared.Models.Dto.v2;
using V3 = Velrania.Shared.Models.Dto.v3;
using Microsoft.ApplicationServer.Caching;
using Microsoft.Practices.EnterpriseLibrary.Validation;
using ServiceStack.CacheAccess;
using ServiceStack.CacheAccess.Memcached;
using ServiceStack.CacheAccess.Providers;
using ServiceStack.Common.Web;
using ServiceStack.Configuration;
using ServiceStack.ServiceHost;
using ServiceStack.Text;

#endregion

namespace Velrania.Server.WebApi
{
	public partial class ApiApplication : System.Web.HttpApplication
	{
		/// <summary>
		/// Holds the Autofac container. It is null until Start builds it and becomes null again
		/// after Dispose.
		/// </summary>
		private IContainer _container;

		/// <summary>
		/// Logs one entry through IAdministrationService as "user/1", tagged with this machine's
		/// name; longdate is parsed with DateTime.Parse and converted to UTC. A fresh lifetime
		/// scope releases the resolved service after the call. Any failure is swallowed and nothing
		/// is logged, whether it comes from a bad date, a missing service or a call made before
		/// Start.
		/// </summary>
		public void LogToServer(string longdate, string level, string logger, string message)
		{
			try
			{
				using (var scope = this._container.BeginLifetimeScope())
				{
					scope.Resolve<IAdministrationService>()
					     .LogToServer("user/1", DateTime.Parse(longdate).ToUniversalTime(), level,
					                  logger, message, System.Environment.MachineName);
				}
			}
				// no logging yet, so let's just eat it
			catch
			{
			}
		}

		/// <summary>
		/// Shared cache interval. It stays 60 unless caching is enabled and cache.interval supplies
		/// another value.
		/// </summary>
		internal static int CacheTimeout = 60;

		/// <summary>
		/// Serves the viewer for the site root ("/" or an empty path) and returns null for every
		/// other path.
		/// </summary>
		private static System.Web.IHttpHandler RouteHandler(IHttpRequest req)
		{
			if (req.PathInfo == "/" || req.PathInfo == "")
			{
				return new ViewerHttpHandler();
			}

			return null;
		}

		/// <summary>
		/// Looks up an Enterprise Library validator for the DTO's runtime type. If one exists and
		/// the DTO fails it, the response gets status 400 and is closed; otherwise the response is
		/// left untouched.
		/// </summary>
		private static void ValidateRequest(IHttpRequest req, IHttpResponse resp, object dto)
		{
			var validator = ValidationFactory.CreateValidator(dto.GetType());

			if (validator != null)
			{
				var results = validator.Validate(dto);

				if (!results.IsValid)
				{
					resp.StatusCode = 400;
					resp.Close();
				}
			}
		}

		/// <summary>
		/// Route table: each Add binds a URL to a request type, and {guid} or {UserId} segments
		/// fill the matching DTO property. Routes with no verb accept any method, while the v2 kpi
		/// and auth routes and the v3 federatedmetadata route accept only GET.
		/// </summary>
		internal void AddRoutes(IServiceRoutes routes)
		{
			routes
				.Add<V1.PingRequest>("/api/ping")
				.Add<V2.PingRequest>("/api2/ping")
				.Add<V2.DataItemRequest>("/api2/data/item")
				.Add<V2.DataBrowseRequest>("/api2/data/browse")
				.Add<V2.DataSourcesRequest>("/api2/dashboard/datasources")
				.Add<V2.DefinitionRequest>("/api2/dashboard/definition")
				.Add<V2.ThumbnailRequest>("/api2/dashboard/thumbnail")
				.Add<V2.DashboardAssetsRequest>("/api2/dashboard/assets")
				.Add<V2.DashboardRequest>("/api2/dashboard")
				.Add<V2.AssetBrowseRequest>("/api2/asset/browse")
				.Add<V2.AssetRequest>("/api2/asset")
				.Add<V2.AssetItemRequest>("/api2/asset/item")
				.Add<V2.ManifestRequest>("/api2/manifest")
				.Add<V2.KpiRequest>("/api2/kpi", "GET")
				.Add<V2.AuthTokenRequest>("/api2/auth", "GET")
				.Add<V2.ActivityRequest>("/api2/activity")
				.Add<V2.DashboardGroupRequest>("/api2/dashboardgroup")
				.Add<V2.AvatarRequest>("/api2/user/{UserId}/avatar")
				.Add<V3.PingRequest>("/api3/ping")
				.Add<V3.DataItemRequest>("/api3/data/item/{guid}")
				.Add<V3.DataItemsRequest>("/api3/data/items")
				.Add<V3.DataBrowseRequest>("/api3/data/browse")
				.Add<V3.DataSourcesRequest>("/api3/dashboard/datasources")
				.Add<V3.DefinitionRequest>("/api3/dashboard/definition")
				.Add<V3.ThumbnailRequest>("/api3/dashboard/thumbnail")
				.Add<V3.DashboardAssetsRequest>("/api3/dashboard/assets")
				.Add<V3.DashboardRequest>("/api3/dashboard")
				.Add<V3.AssetBrowseRequest>("/api3/asset/browse")
				.Add<V3.AssetRequest>("/api3/asset")
				.Add<V3.AssetItemRequest>("/api3/asset/item")
				.Add<V3.ManifestRequest>("/api3/manifest")
				.Add<V3.KpiRequest>("/api3/kpi")
				.Add<V3.AuthKeepAliveRequest>("/api3/auth/keepalive")
				.Add<V3.AuthTokenRequest>("/api3/auth")
				.Add<V3.ActivityRequest>("/api3/activity")
				.Add<V3.DashboardGroupRequest>("/api3/dashboardgroup")
				.Add<V3.AvatarRequest>("/api3/user/{UserId}/avatar")
				.Add<V3.JsRuntimeRequest>("/api3/jsruntime")
				.Add<V3.DataHashRequest>("/api3/data/hash")
				.Add<V3.FederatedMetadataRequest>("/api3/federatedmetadata", "GET");
		}

		/// <summary>
		/// Mappings are configured first, and every registration is made before Build. Passing
		/// cacheregistration replaces RegisterCache entirely, and registerperfcounters set to false
		/// skips the counters.
		/// </summary>
		internal void Start(
			Action<IContainerAdapter> hostconfig,
			bool registerperfcounters = true,
			Action<ContainerBuilder> cacheregistration = null)
		{
			AutoMapperConfiguration.Configure();

			var builder = new ContainerBuilder();

			this.RegisterComponents(builder);

			if (registerperfcounters)
			{
				this.RegisterPerformanceCounters(builder);
			}

			if (cacheregistration == null)
			{
				this.RegisterCache(builder);
			}
			else
			{
				cacheregistration(builder);
			}

			this._container = builder.Build(ContainerBuildOptions.None);

			var adapter = new AutofacIocAdapter(this._container);
			hostconfig(adapter);

			// Makes ServiceStack.Text leave type information out of serialized JSON.
			JsConfig.ExcludeTypeInfo = true;
		}

		/// <summary>
		/// ASP.NET entry point: full startup with performance counters and the configured cache.
		/// </summary>
		protected void Application_Start()
		{
			this.Start(ConfigureHost, true, null);
		}

		internal void RegisterComponents(ContainerBuilder builder)
		{
			builder.RegisterAssemblyModules<ModuleRegistration>(
				typeof(ModuleRegistration).Assembly);
		}

		internal void RegisterPerformanceCounters(ContainerBuilder builder)
		{
			ModuleRegistration.RegisterPerformanceCounters(
				builder, typeof(ApiApplication).Assembly);
		}

		internal void RegisterCache(ContainerBuilder builder)
		{
			// Caching is off by default. Without cache.enabled, NullCacheClient is registered, so
			// every lookup misses.
			var cacheenabled = ConfigUtils.GetAppSetting(
				"cache.enabled", false);

			if (cacheenabled)
			{
				CacheTimeout = ConfigUtils.GetAppSetting("cache.interval", 60);

				// Picks the provider by cache.type, defaulting to "memory". A value that matches
				// no case registers no ICacheClient at all.
				switch (ConfigUtils.GetAppSetting("cache.type", "memory"))
				{
					case "memory":
					{
						builder.RegisterType<MemoryCacheClient>().As<ICacheClient>()
						       .SingleInstance();
					}
						break;
					case "memcached":
					{
						var servers = ConfigUtils.GetListFromAppSetting("cache.memcached.servers");

						if (servers != null)
						{
							builder.Register(c => new MemcachedClientCache(servers)).As<ICacheClient>()
							       .SingleInstance();
						}
					}
						break;
					case "azure":
					{
						// The Azure settings are read inside the factory, so they are looked up
						// when the client is first resolved; SingleInstance then keeps that one
						// client.
						builder.Register(
							c =>
							{
								var name = ConfigUtils.GetAppSetting("cache.azure.cachename", null);
								var role = ConfigUtils.GetAppSetting("cache.azure.role", null);
								var endpoint = ConfigUtils.GetAppSetting("cache.azure.endpoint", null);
								var authtoken = ConfigUtils.GetAppSetting("cache.azure.authtoken", null);

								return new AzureCacheClient(name, role, endpoint, authtoken);
							})
						       .As<ICacheClient>()
						       .SingleInstance();
					}
						break;
					case "redis":
					{
						builder.Register(
							c =>
							{
								var configoptions = new StackExchange.Redis.ConfigurationOptions();
								var endpoints = ConfigUtils.GetListFromAppSetting("cache.redis.endpoints");

								foreach (var ep in endpoints)
								{
									configoptions.EndPoints.Add(StackExchange.Redis.EndPointCollection.TryParse(ep));
								}

								var password = ConfigUtils.GetAppSetting("cache.redis.password");
								var usessl = ConfigUtils.GetAppSetting("cache.redis.ssl", false);

								configoptions.ClientName = "DESWEB";
								// With AbortOnConnectFail set, Connect throws when no endpoint can
								// be reached, so a bad Redis setup fails at the first resolve.
								configoptions.AbortOnConnectFail = true;

								if (!string.IsNullOrEmpty(password))
								{
									configoptions.Password = password;
								}

								configoptions.Ssl = usessl;

								configoptions.SyncTimeout = 10000;

								var conn = StackExchange.Redis.ConnectionMultiplexer.Connect(configoptions);
								return new RedisCacheClient(conn);
							}).As<ICacheClient>()
						       .SingleInstance();
					}
						break;
				}
			}
			else
			{
				builder.RegisterType<NullCacheClient>().As<ICacheClient>()
				       .SingleInstance();
			}
		}

		#region IDisposable

		public override sealed void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Nulling the field makes a second Dispose skip the container.
				if (null != this._container)
				{
					this._container.Dispose();
					this._container = null;
				}

				base.Dispose();
			}
		}

		#endregion
	}

	/// <summary>
	/// Collects mapping profiles by reflection from two assemblies: the one holding ApiApplication
	/// and the one holding Core.AutoMapperConfiguration.
	/// </summary>
	public static class AutoMapperConfiguration
	{
		public static void Configure()
		{
			AutoMapper.Mapper.Initialize(
				x => { GetConfiguration(AutoMapper.Mapper.Configuration); });
		}

		private static void GetConfiguration(AutoMapper.IConfiguration configuration)
		{
			// Every type assignable to Profile is created through Activator.CreateInstance, so
			// each one needs a parameterless constructor.
			var servicelayermaps = typeof(ApiApplication).Assembly.GetTypes()
				.Where(x => typeof(AutoMapper.Profile).IsAssignableFrom(x));
			var corelayermaps = typeof(Core.AutoMapperConfiguration).Assembly.GetTypes()
				.Where(x => typeof(AutoMapper.Profile).IsAssignableFrom(x));

			var types = servicelayermaps.Concat(corelayermaps);

			foreach (var type in types)
			{
				configuration.AddProfile(Activator.CreateInstance(type) as AutoMapper.Profile);
			}
		}
	}
}
