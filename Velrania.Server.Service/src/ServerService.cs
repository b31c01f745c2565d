/*
 * Runs the server either as a Windows service or, with /console, as a foreground process, and also
 * installs or uninstalls itself when given /install or /uninstall. Startup reads persisted
 * settings from the config file and merges command-line values over them. A background task then
 * ensures the API certificate and URL reservations, builds the Autofac container with the embedded
 * RavenDB store, Quartz scheduler and Web API host, and starts the InitializationService. Stopping
 * runs in reverse: wait for startup, shut down the InitializationService and the scheduler, then
 * write the database's instance settings back to the config file before the container is disposed.
 */
using Autofac;
using Autofac.Integration.WebApi;
using Velrania.Server.Core;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Logging;
using Velrania.Server.Core.Util;
using Velrania.Server.Service.Api;
using Velrania.Server.Service.Extensions;
using Velrania.Server.Service.Jobs;
using GemBox.Spreadsheet;
using Ionic.Zip;
using NLog;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Document;
using Raven.Client.Embedded;
using Raven.Client.Indexes;
using Raven.Database.Config;
using Raven.Database.Server;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.SelfHost;
using System.Xml.Linq;
using NLog.Layouts;
using NLog.Targets;
using NLog.Config;

namespace Velrania.Server.Service
{
    public class ServerService : ServiceBase
    {
        /// <summary>
        /// Built by RegisterComponents on the startup task and disposed in Dispose; every later
        /// Resolve call depends on it.
        /// </summary>
        internal IContainer _container;
        /// <summary>
        /// The startup task from Start, which DoStop waits on so shutdown does not overlap
        /// component registration.
        /// </summary>
        private Task _startup;
        /// <summary>
        /// Keys copied between the config file's appSettings and the settings dictionary;
        /// WriteSettings also filters the database's instance settings by this list, so keys
        /// outside it, such as ad_password and apiport_using_ssl, are never written back to the
        /// config file.
        /// </summary>
        private static string[] _persisted = new[]
        {
            "datapath",
            "dataport_restrict",
            "dataport",
            "apiport",
            "apiport_cert_thumbprint",
            "authtimeout",
            "version",
            "service_version",
            "rundataupdates",
            "can_hub_owners_create_users",
            "authtype",
            "ad_username",
            "ad_domain",
            "ad_server",
            "certificate:adfs_rp",
            "certificate:adfs_sts",
            "adfs_audience_uri",
            "adfs_sts_endpoint",
            "external_auth_type",
            "external_auth_key",
            "premesis",
            "badloginwindow",
            "badloginthreshold"
        };
        /// <summary>
        /// Keys that live only in the config file: set from command-line arguments by
        /// CheckConfigOnlySettings and kept from the config, not the database, by WriteSettings.
        /// </summary>
        private static string[] _configonlysettings = new[]
        {
            "instanceid",
            "db_encryption_key",
            "Raven/StorageTypeName"
        };

        public ServerService()
        {
        }

        public static string Username
        {
            get;
            set;
        }

        public static string Password
        {
            get;
            set;
        }

        public static string UseRemoteDb
        {
            get;
            set;
        }

        /// <summary>
        /// Main's arguments, kept so OnStart can merge them with whatever the service control
        /// manager passes.
        /// </summary>
        private static string[] _startupargs
        {
            get;
            set;
        }

        /// <summary>
        /// Arguments are matched case-insensitively after trimming; /install and /uninstall act on
        /// the first one met and return without starting anything, while /console only sets a flag
        /// and scanning continues.
        /// </summary>
        public static void Main(string[] args)
        {
            _startupargs = args;
            var console = false;
            if (args.Length > 0)
            {
                Username = CommandLineUtil.GetArgValue<string>(args, "/username=");
                Password = CommandLineUtil.GetArgValue<string>(args, "/password=");
                for (var i = 0; i < args.Length; i++)
                {
                    switch (args[i].ToLower().Trim())
                    {
                        case "/install":
                            {
                                InstallService(args);
                                return;
                            }

                        case "/uninstall":
                            {
                                UninstallService();
                                return;
                            }

                        case "/console":
                            {
                                console = true;
                                break;
                            }
                    }
                }
            }

            if (console)
            {
                Console.WriteLine("Starting Velrania server...");
                var svc = new ServerService();
                svc.OnStart(args);
                Console.WriteLine("Velrania server started...");
                Console.WriteLine();
                // With /shutdown the console run starts everything and stops at once, without
                // waiting for a key press.
                if (!args.GetArgValue<bool>("/shutdown"))
                {
                    Console.WriteLine("Press [ESC] to shutdown.");
                    var done = false;
                    while (!done)
                    {
                        var key = Console.ReadKey(true);
                        if (key.Key == ConsoleKey.Escape)
                        {
                            done = true;
                        }
                    }
                }

                Console.WriteLine("Stopping...");
                svc.OnStop();
                svc.Dispose();
            }
            else
            {
                // normal service run
                ServiceBase.Run(new ServerService());
            }
        }

        private static bool IsServiceInstalled()
        {
            return (GetServiceController() != null);
        }

        private static ServiceController GetServiceController()
        {
            // Matches the service by the exact name "velrania" and yields null when no such
            // service exists.
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "velrania");
        }

        private static void InstallService(string[] args)
        {
            if (IsServiceInstalled())
            {
                Console.WriteLine("Velrania Server already installed.");
                return;
            }

            // InstallHelper with just the executable's path runs the installer components of this
            // assembly; the uninstall path passes "/u" the same way.
            ManagedInstallerClass.InstallHelper(new[]
            {
                Assembly.GetExecutingAssembly().Location
            });
        }

        private static void UninstallService()
        {
            if (!IsServiceInstalled())
            {
                Console.WriteLine("Velrania Server not installed.");
                return;
            }

            // A running service is asked to stop before its registration is removed.
            if (GetServiceController().Status != ServiceControllerStatus.Stopped)
            {
                GetServiceController().Stop();
            }

            ManagedInstallerClass.InstallHelper(new[]
            {
                "/u",
                Assembly.GetExecutingAssembly().Location
            });
        }

        protected override void OnPause()
        {
            // Only scheduled jobs are paused; the API host and the database keep serving requests.
            _container.Resolve<IScheduler>().PauseAll();
            base.OnPause();
        }

        protected override void OnContinue()
        {
            _container.Resolve<IScheduler>().ResumeAll();
            base.OnContinue();
        }

        /// <summary>
        /// The startup task's order matters: EnsureApiCert decides whether HTTPS is in use and
        /// writes apiport_using_ssl, EnsureUrlAcl uses that result to reserve an http or https URL,
        /// and RegisterComponents reads apiport_using_ssl when building the API address and assigns
        /// _container, which Startup then resolves from.
        /// </summary>
        internal void Start(string[] args, Action initlogging = null, bool wait = true)
        {
            AutoMapperConfiguration.Configure();
            SpreadsheetInfo.SetLicense("GEMBOX-LICENSE-KEY-PLACEHOLDER");

            // Runs before LoadSettings and refreshes appSettings, so any config-only value passed
            // as an argument is on disk and visible through ConfigurationManager for the rest of
            // startup.
            CheckConfigOnlySettings(args);
            var settings = this.LoadSettings(args);

            if (initlogging != null)
            {
                // Runs after the settings load but before the startup line is logged, so a logging
                // target added here also records that line.
                initlogging();
            }

            // copy the startup args so we modify them for the logger
            var logargs = new string[args.Length];
            // Masking works on a copy so that the real secret values still reach the startup task
            // through args.
            Array.Copy(args, logargs, args.Length);
            if (logargs.GetArgValue<string>("/ad_password") != null)
            {
                CommandLineUtil.MaskArgValue<string>(ref logargs, "/ad_password");
            }

            if (logargs.GetArgValue<string>("/adminpassword") != null)
            {
                CommandLineUtil.MaskArgValue<string>(ref logargs, "/adminpassword");
            }

            if (logargs.GetArgValue<string>("/db_encryption_key") != null)
            {
                CommandLineUtil.MaskArgValue<string>(ref logargs, "/db_encryption_key");
            }

            if (logargs.GetArgValue<string>("/external_auth_key") != null)
            {
                CommandLineUtil.MaskArgValue<string>(ref logargs, "/external_auth_key");
            }

            // This key keeps its trailing "=", matching the form Main uses to read /password=.
            if (logargs.GetArgValue<string>("/password=") != null)
            {
                CommandLineUtil.MaskArgValue<string>(ref logargs, "/password=");
            }

            LogManager.GetCurrentClassLogger().Info("Startup parameters: {0}", string.Join(" ", logargs));

            _startup = Task.Factory.StartNew(() =>
            {
                var hascert = this.EnsureApiCert(args, settings);
                this.EnsureUrlAcl(args, hascert, settings);
                this.RegisterComponents(args, settings);
                _container.ResolveNamed<InitializationService>("InitializationService").Startup();
            });

            // if we're in console mode we don't want the start method to return
            // or else the service never stays running in console mode
            wait = wait || args.GetArgValue<bool>("/console");
            // In service mode OnStart passes wait as false, so without /console the service
            // control manager gets control back while startup continues in the background.
            if (wait)
            {
                _startup.Wait();
            }
        }

        private void CheckConfigOnlySettings(string[] args)
        {
            // Each action replaces a key with the argument value; keys not passed as arguments are
            // left as they are in the config file.
            var actions = new List<Action<System.Configuration.Configuration>>();
            foreach (var setting in _configonlysettings)
            {
                var value = args.GetArgValue<string>(string.Format("/{0}", setting));
                if (value != null)
                {
                    actions.Add(x =>
                    {
                        // Removing first leaves the key holding only the new value.
                        if (x.AppSettings.Settings.AllKeys.Contains(setting))
                        {
                            x.AppSettings.Settings.Remove(setting);
                        }

                        x.AppSettings.Settings.Add(setting, value);
                    });
                }
            }

            // The config file is opened and saved only when at least one config-only argument was
            // given.
            if (actions.Count() > 0)
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                foreach (var action in actions)
                {
                    action(config);
                }

                config.Save(ConfigurationSaveMode.Minimal, forceSaveAll: true);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        private void EnsureUrlAcl(string[] args, bool hascert, IDictionary<string, string> settings)
        {
            var svcuser = args.GetArgValue<string>("/svcuser");
            var svctype = args.GetArgValue<string>("/svctype");
            // Reservations are changed only by an elevated console run that names a service type,
            // so the running service itself never calls netsh here.
            if (!string.IsNullOrEmpty(svctype) && ProcessUtil.IsRunningAsAdmin() && args.GetArgValue<bool>("/console"))
            {
                // A local account given as ".\svc" becomes "svc", the form written into the
                // reservation's user field.
                if (!string.IsNullOrEmpty(svcuser) && svcuser.StartsWith(@".\"))
                {
                    svcuser = svcuser.Remove(0, 2);
                }

                // A LocalSystem service is granted access through the SYSTEM account.
                if (svctype == "LocalSystem")
                {
                    svcuser = "SYSTEM";
                }

                LogManager.GetCurrentClassLogger().Info("Adding urlacl for service user: {0}", svcuser);
                // Earlier reservations on both API schemes and the data port are deleted first so
                // the add calls below do not collide with one left by a previous run; ports come
                // from the config file's appSettings rather than the settings dictionary.
                ProcessUtil.Spawn(Path.Combine(Environment.SystemDirectory, "netsh.exe"), string.Format("http delete urlacl url=http://+:{0}/", ConfigurationManager.AppSettings ["apiport"]));
                ProcessUtil.Spawn(Path.Combine(Environment.SystemDirectory, "netsh.exe"), string.Format("http delete urlacl url=http://+:{0}/", ConfigurationManager.AppSettings ["dataport"]));
                ProcessUtil.Spawn(Path.Combine(Environment.SystemDirectory, "netsh.exe"), string.Format("http delete urlacl url=https://+:{0}/", ConfigurationManager.AppSettings ["apiport"]));
                ProcessUtil.Spawn(Path.Combine(Environment.SystemDirectory, "netsh.exe"), string.Format("http add urlacl url=http://+:{0}/ user={1}", ConfigurationManager.AppSettings ["dataport"], svcuser));

                // The API port is reserved for https only when a certificate is available,
                // otherwise for plain http.
                if (hascert)
                {
                    ProcessUtil.Spawn(Path.Combine(Environment.SystemDirectory, "netsh.exe"), string.Format("http add urlacl url=https://+:{0}/ user={1}", ConfigurationManager.AppSettings ["apiport"], svcuser));
                }
                else
                {
                    ProcessUtil.Spawn(Path.Combine(Environment.SystemDirectory, "netsh.exe"), string.Format("http add urlacl url=http://+:{0}/ user={1}", ConfigurationManager.AppSettings ["apiport"], svcuser));
                }
            }
        }

        private bool EnsureApiCert(string[] args, IDictionary<string, string> settings)
        {
            var logger = LogManager.GetCurrentClassLogger();
            X509Certificate2 cert = null;
            string certthmb = null;
            settings.TryGetValue("apiport_cert_thumbprint", out certthmb);
            // A thumbprint found in the My store is used as is: SSL is marked on and the method
            // returns without touching the netsh binding.
            if (certthmb != null)
            {
                logger.Info("Loading API SSL certificate {0}...", certthmb);
                cert = CertUtil.GetCertificateFromStore(certthmb, StoreName.My);
                if (cert == null)
                {
                    logger.Info("Can't load API SSL certificate.");
                }
                else
                {
                    settings.AddOrOverride("apiport_using_ssl", "true", null);
                    return true;
                }
            }

            // A new certificate is made only when none was loaded, the process is elevated, it
            // runs with /console and /skipsslgeneration is absent.
            var doapigen = (cert == null)
                && ProcessUtil.IsRunningAsAdmin()
                && args.GetArgValue<bool>("/console")
                && !args.GetArgValue<bool>("/skipsslgeneration");

            // No certificate loaded and none made: the API runs on plain http.
            if (!doapigen)
            {
                settings.AddOrOverride("apiport_using_ssl", "false", null);
                return false;
            }

            if (doapigen)
            {
                logger.Info("Generating API SSL certificate.");
                var password = CryptoUtil.GenerateSecureString(128);
                try
                {
                    cert = CertUtil.GenerateCertificate("Velrania Enterprise Server API", password, 1024);
                    CertUtil.AddCertificateToStore(cert, StoreName.My);
                    // Adding the certificate to the Root store as well as My makes the machine
                    // trust it as a root.
                    CertUtil.AddCertificateToStore(cert, StoreName.Root);
                    // The new thumbprint goes into settings so that InitializationService, which
                    // receives this dictionary, sees it.
                    settings.AddOrOverride("apiport_cert_thumbprint", cert.Thumbprint, null);
                    logger.Info("Generated SSL API certificate {0}.", cert.Thumbprint);
                    settings.AddOrOverride("apiport_using_ssl", "true", null);
                }
                catch (Exception ex)
                {
                    // On failure the API is marked as plain HTTP and the netsh SSL binding below
                    // is skipped.
                    logger.Error("Problem generating SSL API certificate. Falling back to HTTP. {0}", ex.Message);
                    settings.AddOrOverride("apiport_using_ssl", "false", null);
                    return false;
                }

                // Any old SSL binding on the API port is removed before binding the new
                // certificate; the tripled braces in the format produce a GUID wrapped in braces
                // as the appid.
                ProcessUtil.Spawn(Path.Combine(Environment.SystemDirectory, "netsh.exe"), string.Format(@"http delete sslcert ipport=0.0.0.0:{0}", ConfigurationManager.AppSettings ["apiport"]));
                var id = Guid.NewGuid().ToString();
                ProcessUtil.Spawn(Path.Combine(Environment.SystemDirectory, "netsh.exe"), string.Format(@"http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}} certstorename=MY", ConfigurationManager.AppSettings ["apiport"], cert.Thumbprint, id));
            }

            return true;
        }

        /// <summary>
        /// The base is the persisted keys present in appSettings, with each command-line value
        /// merged over the config value through AddOrOverride; the third argument is "true" for
        /// dataport_restrict, "5" for both bad-login keys and null for the rest. apiport has no
        /// argument override, so it comes only from the config file.
        /// </summary>
        internal IDictionary<string, string> LoadSettings(string[] args)
        {
            var settings = new Dictionary<string, string>();
            foreach (var key in ConfigurationManager.AppSettings.AllKeys.Where(x => _persisted.Contains(x)))
            {
                settings.Add(key, ConfigurationManager.AppSettings[key]);
            }

            settings.AddOrOverride("datapath", args.GetArgValue<string>("/datapath"), null);
            settings.AddOrOverride("dataport", args.GetArgValue<string>("/dataport"), null);
            settings.AddOrOverride("apiport_cert_thumbprint", args.GetArgValue<string>("/apiport_cert_thumbprint"), null);
            settings.AddOrOverride("dataport_restrict", args.GetArgValue<string>("/dataport_restrict"), "true");
            settings.AddOrOverride("authtype", args.GetArgValue<string>("/authtype"), null);
            settings.AddOrOverride("ad_password", args.GetArgValue<string>("/ad_password"), null);
            settings.AddOrOverride("ad_domain", args.GetArgValue<string>("/ad_domain"), null);
            settings.AddOrOverride("ad_server", args.GetArgValue<string>("/ad_server"), null);
            settings.AddOrOverride("ad_username", args.GetArgValue<string>("/ad_username"), null);
            settings.AddOrOverride("external_auth_type", args.GetArgValue<string>("/external_auth_type"), null);
            settings.AddOrOverride("external_auth_key", args.GetArgValue<string>("/external_auth_key"), null);
            settings.AddOrOverride("badloginwindow", args.GetArgValue<string>("/badloginwindow"), "5");
            settings.AddOrOverride("badloginthreshold", args.GetArgValue<string>("/badloginthreshold"), "5");
            return settings;
        }

        internal void WriteSettings()
        {
            // Config-only values are read before the section is cleared below, otherwise they
            // would be lost.
            var configonly = new Dictionary<string, string>();
            foreach (var key in _configonlysettings)
            {
                if (ConfigurationManager.AppSettings.Keys.Cast<string>().Contains(key))
                {
                    configonly.Add(key, ConfigurationManager.AppSettings[key]);
                }
            }

            // reload settings from the database
            var instance = _container.Resolve<IInstanceService>().Load();
            // Keeps persisted keys and any key starting with "dataviews.", drops config-only keys
            // coming from the database so the config file's copies win, then appends those copies;
            // no key can appear twice.
            var saved = instance.Settings
                .Where(x => _persisted.Contains(x.Key) || x.Key.StartsWith("dataviews."))
                .Where(x => !_configonlysettings.Contains(x.Key))
                .Concat(configonly).ToList();

            // save the service state to the config file so it doesn't lose it on the next restart
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The whole appSettings section is rewritten, so any key not in this list disappears
            // from the config file.
            config.AppSettings.Settings.Clear();
            saved.ForEach(x => config.AppSettings.Settings.Add(x.Key, x.Value));
            config.Save(ConfigurationSaveMode.Minimal, forceSaveAll: true);
        }

        protected override void OnStart(string[] args)
        {
            // merge inline and startup args together
            args = args.Concat(_startupargs).Distinct().ToArray();
            // Passed as Start's wait flag, so only a /console run blocks here.
            var cons = false;
            Start(args, () =>
            {
                // setup a memory logger so we can retrieve analytics later
                var memlogtarget = new MemoryQueueTarget()
                {
                    Name = "memory",
                    Layout = new SimpleLayout("${longdate}|${level}|${logger}|${message}")
                };
                LogManager.Configuration.AddTarget("memory", memlogtarget);

                // add the memory target to our monitored namespaces
                var memrule = new LoggingRule("Velrania*", LogLevel.Info, memlogtarget);
                LogManager.Configuration.LoggingRules.Add(memrule);
                // Applies the new rule to loggers that already exist, not just those created
                // later.
                LogManager.ReconfigExistingLoggers();
            }, cons);
            base.OnStart(args);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the container also disposes the singletons it created, such as the
            // document store; clearing the field stops a second Dispose from repeating it.
            if (_container != null)
            {
                _container.Dispose();
                _container = null;
            }

            base.Dispose(disposing);
        }

        internal void DoStop()
        {
            // wait for startup to complete
            if (_startup != null)
            {
                // Blocks until component registration and Startup have finished, so the container
                // and InitializationService exist before they are shut down.
                try
                {
                    _startup.Wait();
                }
                catch (AggregateException)
                {
                }
            }

            if (_container == null)
            {
                return;
            }

            try
            {
                // shutdown app
                _container.ResolveNamed<InitializationService>("InitializationService").Shutdown();
            }
            catch
            {
            }

            // shutdown scheduler
            _container.Resolve<IScheduler>().Shutdown(waitForJobsToComplete: true);
        }

        protected override void OnStop()
        {
            // Settings are written after the scheduler stops but before the container is disposed,
            // because WriteSettings still resolves IInstanceService to load from the database.
            DoStop();
            if (_container != null)
            {
                this.WriteSettings();
            }
            base.OnStop();
        }

        private void RegisterComponents(string[] args, IDictionary<string, string> settings)
        {
            // With /useremotedb no IDocumentStore is registered in this method.
            var useremotedb = args.GetArgValue<bool>("/useremotedb");

            var builder = new ContainerBuilder();
            builder.RegisterAssemblyModules<ModuleRegistration>(typeof(ModuleRegistration).Assembly);
            if (!useremotedb)
            {
                // As a singleton this factory runs once, on the first resolve of IDocumentStore,
                // so the store is configured and initialized lazily.
                builder.Register<EmbeddableDocumentStore>(c =>
                {
                    var store = new EmbeddableDocumentStore()
                    {
                        //
                        // raven native
                        //
                        UseEmbeddedHttpServer = true,
                        Configuration =
                         {
                             DataDirectory = settings ["datapath"],
                                Port = int.Parse(settings ["dataport"]),
                                AllowLocalAccessWithoutAuthorization = bool.Parse(settings ["dataport_restrict"]) ? false : true,
                                AnonymousUserAccessMode = bool.Parse(settings ["dataport_restrict"]) ? Raven.Database.Server.AnonymousUserAccessMode.None : Raven.Database.Server.AnonymousUserAccessMode.All,
                                HttpCompression = false,
                                ResetIndexOnUncleanShutdown = true
                         },
                        Conventions = new DocumentConvention
                         {
                             AllowQueriesOnId = true,
                             AllowMultipuleAsyncOperations = true
                         }
                    };

                    store.Configuration.Settings ["Raven/License"] = "RAVEN-LICENSE-XML-PLACEHOLDER";

                    //
                    // set max page size to 128, the default of 1024 has been having resource issues
                    //
                    store.Configuration.Settings ["Raven/MaxPageSize"] = 128.ToString();
                    // 100 * 1000 allows up to 100000 steps per script.
                    store.Configuration.MaxStepsForScript = 100 * 1000;

                    //
                    // turn on encryption if we have the key
                    //
                    try
                    {
                        // Encryption and its bundle are turned on only for a non-blank key; an
                        // error while reading the key is ignored and the store starts without
                        // encryption.
                        var key = SettingsUtil.DB_ENCRYPTION_KEY;
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            store.Configuration.Settings.Add("Raven/Encryption/Key", key);
                            store.Configuration.Settings.Add("Raven/ActiveBundles", "Encryption");
                        }
                    }
                    catch
                    {
                    }

                    //
                    // use startup args to ignore index update optimization
                    //
                    store.Configuration.DisableDocumentPreFetchingForIndexing = args.GetArgValue<bool>("/disableindexprefetching");

                    //
                    // make sure RavenDB got setup to listen to non-admin requests
                    //
                    NonAdminHttp.EnsureCanListenToWhenInNonAdminContext(int.Parse(settings ["dataport"]), false);

                    //
                    // register listener
                    //
                    store.RegisterListener(new Raven.Client.UniqueConstraints.UniqueConstraintsStoreListener());

                    //
                    // initialize
                    //
                    store.Initialize();

                    return store;
                }).As<IDocumentStore>().SingleInstance();
            }

            //
            // jobs
            //
            builder.RegisterType<PurgeExpiredAuthTokensJob>();
            builder.RegisterType<PurgeExpiredDataViewCheckoutsJob>();
            builder.RegisterType<PurgeBadLoginsJob>();
            builder.RegisterType<ScheduledBackupJob>();
            builder.RegisterType<StatisticsCollectionJob>();
            builder.RegisterType<IdleGCJob>();
            // Registered as a singleton so OnPause, OnContinue and DoStop all act on the same
            // scheduler instance.
            builder.Register<IScheduler>(c =>
            {
                var lifespan = c.Resolve<ILifetimeScope>();
                var factory = new MyJobFactory(lifespan);
                var service = new StdSchedulerFactory();
                var scheduler = service.GetScheduler();
                scheduler.JobFactory = factory;
                return scheduler;
            }).As<IScheduler>().SingleInstance();

            //
            // api
            //
            builder.RegisterApiControllers(Assembly.GetExecutingAssembly());
            builder.Register<ApiService>(c =>
            {
                var config = new HttpSelfHostConfiguration(string.Format("http{0}://localhost:{1}", settings ["apiport_using_ssl"] == "true" ? "s" : "", int.Parse(ConfigurationManager.AppSettings ["apiport"])));
                // Mono's WCF channel holds a pool thread for each pending receive; the default of 100 per
                // processor starves the pool that the store and the handlers run on.
                config.MaxConcurrentRequests = Environment.ProcessorCount;
                config.DependencyResolver = new AutofacWebApiDependencyResolver(c.Resolve<ILifetimeScope>());
                // The authentication handler is given the instance id as UTF-8 bytes.
                config.MessageHandlers.Add(new AuthenticationHandler(Encoding.UTF8.GetBytes(SettingsUtil.INSTANCE_ID)));
                return new ApiService(config);
            }).SingleInstance().As<IStartable>();

            //
            // services
            //
            builder.RegisterType<InitializationService>().WithProperty("Settings", settings).WithProperty("args", args).SingleInstance().As<IStartable>().Named<InitializationService>("InitializationService");

            ModuleRegistration.RegisterPerformanceCounters(builder, typeof(ServerService).Assembly);

            // build final container
            this._container = builder.Build();

            // start scheduler
            if ((!args.GetArgValue<bool>("/shutdown")) && (!args.GetArgValue<bool>("/test")) && (!args.GetArgValue<bool>("/skipjobs")))
            {
                // Jobs are not started for /shutdown, /test or /skipjobs; otherwise the scheduler
                // begins after a two-second delay and this call returns at once.
                this._container.Resolve<IScheduler>().StartDelayed(TimeSpan.FromSeconds(2));
            }
        }

        private void InitializeComponent()
        {
        }
    }
}
