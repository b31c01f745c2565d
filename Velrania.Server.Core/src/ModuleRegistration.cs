/*
 * Registers the server's components with Autofac: the mapping engine, four sign-in providers told
 * apart by metadata, the token, authorization and domain services, and a single RavenDB document
 * store that the providers resolve. Each type without a lifetime setting gets a new instance per
 * resolve, while the store, mapping engine and performance counter service are shared.
 * RegisterPerformanceCounters is separate from Load and adds counter metadata read from an
 * assembly's attributes.
 */
using Autofac;
using Autofac.Integration.Mef;
using AutoMapper;
using Velrania.Server.Core;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Providers;
using Velrania.Server.Core.Services;
using Velrania.Server.Core.Util;
using Raven.Client;
using Raven.Client.Document;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Web;

namespace Velrania.Server
{
    public class ModuleRegistration : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Lets Autofac supply the typed metadata interface used below, so a provider can be
            // resolved together with its AuthenticationProvider value.
            builder.RegisterMetadataRegistrationSources();

            // RavenDB's JSON emits a constructor for every contract, which Mono refuses for
            // abstract types (RavenJToken in multi-get requests and results over HTTP), so it is
            // made to take its late-bound factory.
            typeof(Raven.Imports.Newtonsoft.Json.JsonConvert).Assembly.GetType("Raven.Imports.Newtonsoft.Json.Serialization.JsonTypeReflector")
                .GetField("_dynamicCodeGeneration", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);

            // mapping
            builder.Register(c => AutoMapper.Mapper.Engine).As<IMappingEngine>().SingleInstance();

            // authentication
            builder.Register(c => new DefaultAuthenticationProvider(c.Resolve<IDocumentStore>(), c.Resolve<IInstanceService>()))
                .As<IAuthenticationProvider>()
                .WithMetadata<IAuthenticationProviderMetadata>(m => m.For(apm => apm.Provider, AuthenticationProvider.Default));

            // Builds the directory provider from stored settings at resolve time, so changed
            // settings apply to providers created after the change.
            builder.Register(c => 
            {
                var store = c.Resolve<IDocumentStore>();
                IAuthenticationProvider instance = null;

                using (var session = store.OpenSession())
                {
                    // Each resolve opens a session and loads the instance document; if that
                    // document is missing, Load returns null and reading Settings throws.
                    var settings = session.Load<Instance>(SettingsUtil.INSTANCE_ID).Settings;

                    instance = new AdAuthenticationProvider(store, c.Resolve<IInstanceService>())
                    {
                        Domain = settings["ad_domain"],
                        Password = settings["ad_password"],
                        Server = settings["ad_server"],
                        Username = settings["ad_username"],
                    };
                }

                return instance;
            })
                .As<IAuthenticationProvider>()
                .WithMetadata<IAuthenticationProviderMetadata>(m => m.For(apm => apm.Provider, AuthenticationProvider.AD));

            builder.Register(c => new AdfsAuthenticationProvider(c.Resolve<IDocumentStore>(), c.Resolve<IAdministrationService>()))
                .As<IAuthenticationProvider>()
                .WithMetadata<IAuthenticationProviderMetadata>(m => m.For(apm => apm.Provider, AuthenticationProvider.ADFS));

            builder.Register(c => new ExternallyManagedAuthenticationProvider(c.Resolve<IDocumentStore>(), c.Resolve<IInstanceService>()))
                .As<IAuthenticationProvider>()
                .WithMetadata<IAuthenticationProviderMetadata>(m => m.For(apm => apm.Provider, AuthenticationProvider.External));

            builder.RegisterType<AuthenticationTokenService>().As<IAuthenticationTokenService>();

            // authorization
            builder.RegisterType<AuthorizationService>().As<IAuthorizationService>();

            // services
            builder.RegisterType<DashboardGroupService>().As<IDashboardGroupService>();
            builder.RegisterType<DashboardManifestService>().As<IDashboardManifestService>();
            builder.RegisterType<DashboardService>().As<IDashboardService>();
            builder.RegisterType<DataService>().As<IDataService>();
            builder.RegisterType<InstanceService>().As<IInstanceService>();
            builder.RegisterType<HubService>().As<IHubService>();
            builder.RegisterType<UserService>().As<IUserService>();
            builder.RegisterType<AdministrationSevice>().As<IAdministrationService>();
            builder.RegisterType<AssetService>().As<IAssetService>();
            builder.RegisterType<KpiService>().As<IKpiService>();
            builder.RegisterType<ActivityService>().As<IActivityService>();
            builder.RegisterType<LicenseService>().As<ILicenseService>();
            builder.RegisterType<DataProviderService>().As<IDataProviderService>();
            // Also registered as IStartable, so Autofac creates this single instance when the
            // container is built rather than on first use.
            builder.RegisterType<PerformanceCounterService>().As<IPerformanceCounterService>().As<IStartable>()
                .SingleInstance();

            // register document store
            builder.Register(c => 
            {
                // Connection details come from the named connection string in the application
                // config, and the API key is built from the instance id under a fixed prefix.
                // AllowQueriesOnId lets queries filter on document ids, and the failover setting
                // lets reads and writes go to a secondary server when the primary cannot be
                // reached.
                var documentStore = new DocumentStore() 
                {
                    ConnectionStringName = "velraniaserver",
                    ApiKey = "system/" + Velrania.Server.Core.Util.SettingsUtil.INSTANCE_ID,
                    Conventions = new Raven.Client.Document.DocumentConvention()
                    {
                        AllowQueriesOnId = true,
                        FailoverBehavior = Raven.Client.Document.FailoverBehavior.AllowReadsFromSecondariesAndWritesToSecondaries
                    }
                };
                // Registered on the store itself, so every session opened from it adds
                // unique-constraint metadata on save; violations come back as the trigger messages
                // that GetErrorMessage shortens.
                documentStore.RegisterListener(new Raven.Client.UniqueConstraints.UniqueConstraintsStoreListener());
                documentStore.Initialize();
                return documentStore;
            }).As<IDocumentStore>().SingleInstance();

            base.Load(builder);
        }

        /// <summary>
        /// Register Performance Counters on Container Builder
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="assembly"></param>
        public static void RegisterPerformanceCounters(ContainerBuilder builder, Assembly assembly)
        {
            // Checks every type in the assembly, including inherited attributes, and flattens the
            // results, so a type carrying several PerformanceCounterAttribute entries yields one
            // counter per attribute.
            var attributes = assembly.GetTypes()
                .Where(x => x.GetCustomAttributes(typeof(PerformanceCounterAttribute), true).Length > 0)
                .SelectMany(x =>
                    x.GetCustomAttributes(typeof(PerformanceCounterAttribute), true).Cast<PerformanceCounterAttribute>()
                );

            foreach (var p in attributes)
            {
                // Each attribute becomes its own IPerformanceCounterMetadata registration, and
                // Autofac returns them all when the collection is resolved.
                PerformanceCounterUtil.Register(builder, p.Id, p.Name, p.Description, p.CategoryName, p.CategoryDescription, p.CounterType);
            }
        }
    }
}
