/*
 * Starts a whole core server inside the test process and shares it with the tests that ask for it.
 * The constructor works in a fixed order: logging and settings, then the in-memory store with its
 * bundles, then the Autofac container, then the initialization steps called by reflection, and
 * last the self-hosted Web API. Tests reach the parts through Store and Container, make data with
 * CreateHub and Odbc, wait on WaitForIndexes, and call the API over HTTP with Send. xUnit builds
 * one instance for the "core server" collection and disposes it after those tests.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Text;
using System.Web.Http.SelfHost;
using Autofac;
using Autofac.Integration.WebApi;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Layouts;
using Quartz;
using Quartz.Impl;
using Raven.Client;
using Raven.Client.Embedded;
using Raven.Client.UniqueConstraints;
using RestSharp;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Logging;
using Velrania.Server.Core.Util;
using Velrania.Server.Service.Api;
using Velrania.Server.Service.Updates;
using Xunit;

namespace Velrania.Server.Service.Tests
{
    // The core server's container and Web API as RegisterComponents joins them, over an in-memory
    // store: the on-disk store and the system API key need a RavenDB licence, so the tests begin
    // behind that check with the steps InitializationService.Start runs after it. For the apps that
    // reach it, the store also serves HTTP on a free local port with its default access.
    public class CoreServer : IDisposable
    {
        public readonly EmbeddableDocumentStore Store;
        public readonly string Url;
        public readonly IContainer Container;
        private readonly ApiService _api;

        public CoreServer() : this(false)
        {
        }

        /// <summary>
        /// http sets UseEmbeddedHttpServer, so only subclasses that pass true get a store reachable
        /// at Url; the public constructor passes false.
        /// </summary>
        protected CoreServer(bool http)
        {
            AutoMapperConfiguration.Configure();
            Velrania.Tests.MonoConfiguration.KeepTestSettings();
            // The memory log that administration/events reads, as OnStart adds it.
            var memory = new MemoryQueueTarget { Name = "memory", Layout = new SimpleLayout("${longdate}|${level}|${logger}|${message}") };
            // An existing NLog configuration is kept and extended, and ReconfigExistingLoggers
            // makes loggers created before this point also write to the memory target, for Info
            // and above from loggers whose names start with "Velrania".
            LogManager.Configuration = LogManager.Configuration ?? new LoggingConfiguration();
            LogManager.Configuration.AddTarget("memory", memory);
            LogManager.Configuration.LoggingRules.Add(new LoggingRule("Velrania*", LogLevel.Info, memory));
            LogManager.ReconfigExistingLoggers();
            var service = new ServerService();
            var args = new[] { "/skipsslgeneration" };
            // args is wrapped in an object array because a bare string[] would be taken as Call's
            // params array itself, so each string would become a separate argument; wrapped,
            // LoadSettings gets the whole array as its one argument. On the next line args and
            // settings are two arguments, so no wrapping is needed.
            var settings = (IDictionary<string, string>)Call(service, "LoadSettings", new object[] { args });
            Call(service, "EnsureApiCert", args, settings);

            // Binding to port 0 makes the system pick a free loopback port, which is read and
            // released so the store can take it.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://localhost:" + port;
            Store = new EmbeddableDocumentStore { RunInMemory = true, UseEmbeddedHttpServer = http };
            Store.Configuration.Port = port;
            Store.Configuration.DefaultStorageTypeName = "munin";
            // The bundle assemblies and the unique-constraints listener go in before Initialize,
            // so they are in place when the store starts.
            foreach (var bundle in new[] { typeof(Raven.Bundles.UniqueConstraints.UniqueConstraintsPutTrigger), typeof(Raven.Bundles.Authorization.AuthorizationReadTrigger), typeof(Raven.Bundles.CascadeDelete.CascadeDeleteTrigger) })
                Store.Configuration.Catalog.Catalogs.Add(new System.ComponentModel.Composition.Hosting.AssemblyCatalog(bundle.Assembly));
            Store.RegisterListener(new UniqueConstraintsStoreListener());
            Store.Initialize();

            var builder = new ContainerBuilder();
            builder.RegisterAssemblyModules<ModuleRegistration>(typeof(ModuleRegistration).Assembly);
            builder.RegisterInstance(Store).As<IDocumentStore>();
            builder.RegisterAssemblyTypes(typeof(ServerService).Assembly).Where(x => typeof(IJob).IsAssignableFrom(x));
            builder.Register(c => new StdSchedulerFactory().GetScheduler()).As<IScheduler>().SingleInstance();
            builder.RegisterApiControllers(typeof(ServerService).Assembly);
            builder.RegisterType<InitializationService>().WithProperty("Settings", settings).WithProperty("args", args);
            Container = builder.Build();

            var init = Container.Resolve<InitializationService>();
            // Indexes for both assemblies come first, then the instance is created, and only then
            // can ConfigureScheduler load that instance by SettingsUtil.INSTANCE_ID; Startup runs
            // after all of these.
            Call(init, "CreateIndexesAndTransformers", typeof(ServerService).Assembly, Store, SchemaUpdates.CurrentVersion, false);
            Call(init, "CreateIndexesAndTransformers", typeof(ModuleRegistration).Assembly, Store, SchemaUpdates.CurrentVersion, false);
            Call(init, "Create", SettingsUtil.INSTANCE_ID, false, settings, "secret".ToSecureString(), "Velrania");
            Call(init, "UpdateJsRuntime");
            Call(init, "ConfigureScheduler", Container.Resolve<IInstanceService>().Load(SettingsUtil.INSTANCE_ID));
            init.Startup();

            // As RegisterComponents configures the API.
            var config = new HttpSelfHostConfiguration("http://localhost:" + settings["apiport"]) { MaxConcurrentRequests = Environment.ProcessorCount };
            config.DependencyResolver = new AutofacWebApiDependencyResolver(Container);
            config.MessageHandlers.Add(new AuthenticationHandler(Encoding.UTF8.GetBytes(SettingsUtil.INSTANCE_ID)));
            _api = new ApiService(config);
            _api.Start();
        }

        /// <summary>
        /// The method is found by name alone, public or not, so the name must be unique on the
        /// target's type; exceptions thrown inside it arrive wrapped in TargetInvocationException.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        // Permission checks read indexes, which a person at a screen never outruns.
        // The services answer with the created item, or with a message saying why not.
        protected static T Created<T>(object result)
        {
            // Any other result, null included, becomes the exception's message; for null,
            // Convert.ToString gives an empty string.
            if (!(result is T))
                throw new InvalidOperationException(Convert.ToString(result));
            return (T)result;
        }

        public void WaitForIndexes()
        {
            // Polls at most 300 times, 100 ms apart (about 30 seconds), and returns quietly even
            // if indexes are still stale.
            for (var i = 0; i < 300 && Store.DatabaseCommands.GetStatistics().StaleIndexes.Length > 0; i++)
                Thread.Sleep(100);
        }

        // PostgreSQL on this machine, which .ci/run starts, through unixODBC.
        public const string PostgreSql = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=postgres;Uid=postgres;Pwd=velrania;";

        public string CreateHub()
        {
            // The Guid parts make the username and email new on every call, so one server can
            // create many hubs.
            var user = (UserDto)Container.Resolve<IUserService>().Create("user/1", new UserDto { Username = "owner" + Guid.NewGuid().ToString("N"), Email = Guid.NewGuid() + "@example.org", Name = "Owner" }, true);
            var created = Container.Resolve<IHubService>().Create("user/1", user.Id, new HubDto { Name = "Hub " + Guid.NewGuid() }, 1, 1);
            var hub = ((HubDto)created).Id;
            // Waiting here lets queries that run right after creation see the new user and hub.
            WaitForIndexes();
            return hub;
        }

        public static DataConnectionDto Odbc(string connectionstring)
        {
            // The Guid in the name makes every data connection distinct.
            return new DataConnectionDto { Name = "pg " + Guid.NewGuid(), DataType = "Odbc", Properties = new Dictionary<string, string> { { "ConnectionString", connectionstring } } };
        }

        public IRestResponse Send(Method method, string resource, object body = null)
        {
            var request = new RestRequest(resource, method);
            if (body != null)
                request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            // The body, if given, is sent as JSON; the REST client is built from the instance
            // record, with throwError set to true.
            return ApiUtil.GetRestClient(Container.Resolve<IInstanceService>(), throwError: true).Execute(request);
        }

        public void Dispose()
        {
            // Shutdown(true) waits for running jobs to finish; the store goes last, since the
            // scheduler, the API and the container's services all use it.
            Container.Resolve<IScheduler>().Shutdown(true);
            _api.Dispose();
            Container.Dispose();
            Store.Dispose();
        }
    }

    // One core server for the API and migration tests.
    [CollectionDefinition("core server")]
    public class CoreServerCollection : ICollectionFixture<CoreServer>
    {
    }
}
