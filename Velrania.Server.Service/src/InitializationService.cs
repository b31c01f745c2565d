/*
 * Brings a document database and its instance record to a runnable state when the service starts.
 * Start works out the instance id and ensures the system API key. For a new instance it creates
 * indexes, the instance document, roles, the admin user and email templates. For an existing one
 * it pauses indexing, applies schema updates by version number and rebuilds indexes if needed.
 * Both paths then install the JS runtime, fill in the ADFS template, run the seeder on a new
 * instance and register Quartz jobs. Shutdown and Startup only flip a State metadata flag on the
 * instance document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using Autofac;
using Velrania.Server.Core;
using Velrania.Server.Core.Administration;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Service.Jobs;
using Velrania.Server.Service.Updates;
using NLog;
using Quartz;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Json.Linq;
using Raven.Client.Indexes;
using Raven.Bundles.Authorization.Model;

namespace Velrania.Server.Service
{
    /// <summary>
    /// Start is the single entry point; Settings and args must be assigned before it runs, since
    /// both are read there without a null check.
    /// </summary>
    public class InitializationService : IStartable
    {
        static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IDocumentStore _store;
        private readonly IInstanceService _instance;
        private readonly IUserService _users;
        private readonly IAuthorizationService _auth;
        private readonly IAdministrationService _admin;
        private readonly IScheduler _scheduler;

        public InitializationService(IDocumentStore store, IInstanceService instance, IUserService users, IAuthorizationService auth, IAdministrationService admin, IScheduler scheduler)
        {
            _store = store;
            _instance = instance;
            _users = users;
            _auth = auth;
            _admin = admin;
            _scheduler = scheduler;
        }

        public IDictionary<string, string> Settings { get; set; }
        public String[] args { get; set; }

        public void Start()
        {
            _logger.Debug("Checking for existing instance...");

            // Both flags are read once up front because they gate the seeder and the scheduler at
            // the very end of Start.
            bool shutdown = args.GetArgValue<bool>("/shutdown");
            bool skipseeding = args.GetArgValue<bool>("/skipseeding");

            // Make sure we don't have a dangling Instances index.
            try { _store.DatabaseCommands.DeleteIndex("Auto/Instances"); }
            catch { }

            // A command-line /instanceid wins over the configured SettingsUtil.INSTANCE_ID; if
            // both are null start-up stops here.
            string instanceid = args.GetArgValue<string>("/instanceid") ?? SettingsUtil.INSTANCE_ID;

            if (instanceid == null)
                throw new ApplicationException("Instance id not provided.");

            // Falling back to LoadExisting lets the next check catch a database that already holds
            // a different instance, so one database never serves two ids.
            Instance instance = _instance.Load(instanceid) ?? _instance.LoadExisting();

            if (instance != null && instance.Id != instanceid)
                throw new ApplicationException(String.Format("Found existing instance {0} which does not match {1}. Aborting!", instance.Id, instanceid));

            // Runs before either branch so the key exists whether the instance is new or being
            // upgraded.
            EnsureApiKey(instanceid);

            if (instance == null)
            {
                // New databases get indexes from both this assembly and the Core assembly,
                // filtered by the current schema version so deprecated ones are never created.
                CreateIndexesAndTransformers(Assembly.GetExecutingAssembly(), _store, SchemaUpdates.CurrentVersion, wait: false);
                CreateIndexesAndTransformers(Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Velrania.Server.Core.dll")), _store, SchemaUpdates.CurrentVersion, wait: false);

                SecureString sspw = null;
                try
                {
                    // A missing /adminpassword, or any failure converting it, leaves sspw null,
                    // and CreateAdminUser then falls back to its default password.
                    if (args.GetArgValue<string>("/adminpassword") != null)
                    {
                        sspw = args.GetArgValue<string>("/adminpassword").ToSecureString();
                    }
                }
                catch
                {
                    sspw = null;
                }
                
                // skipseeding is stored as the instance's IsSeeded value, and "Velrania" becomes
                // the product name inside the email templates.
                Create(instanceid, skipseeding, Settings, sspw, "Velrania");
            }
            
            else
            {
                // First stop indexing.
                RavenDbUtil.StopRavenDbIndexing(_store);

                // Check if we need to update the database.
                bool shouldDeleteIndexes = ApplyUpdates("user/1", instanceid);

                // /resetindexes forces a full rebuild even when ApplyUpdates reports no schema
                // change.
                if (args.GetArgValue<bool>("/resetindexes") || shouldDeleteIndexes)
                {
                    // Indexing is still stopped here, so old indexes are dropped and new ones
                    // defined before any indexing work resumes.
                    DeleteIndexes();
                    CreateIndexesAndTransformers(Assembly.GetExecutingAssembly(), _store, SchemaUpdates.CurrentVersion,  wait: false);
                    CreateIndexesAndTransformers(Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Velrania.Server.Core.dll")), _store, SchemaUpdates.CurrentVersion, wait: true);
                }

                // Indexing restarts only after updates and index rebuilds, so stale results are
                // not served while documents are being migrated.
                _logger.Info("Starting indexing...");
                RavenDbUtil.StartRavenDbIndexing(_store);
                
                _logger.Info("Waiting for index consistency...");
                // Blocks start-up until every index has caught up, so later steps and scheduled
                // jobs query current data.
                using (var session = _store.OpenSession())
                    session.Advanced.WaitForNonStaleIndexes();
            }
            
            if (instance != null)
            {
                // Don't overwrite the instance settings.
                _instance.PersistSettings(instanceid, Settings);
                
                // Make sure any new data sources added in patches are recognized.
                _instance.UpdateSupportedDataSources(instanceid);
                
                // Always update the version.
                _instance.UpdateVersion(instanceid);
            }

            // First update the JS runtime in case the seeder uses it.
            UpdateJsRuntime();

            // WARNING: do not store the instance var outside this code block.
            Instance activeinstance = _instance.Load(instanceid);

            // Initializes ADFS message that is used to request security tokens
            InitializeAdfsSoapMessage(activeinstance);

            // Seed only after we call update.
            if (instance == null && !shutdown && !skipseeding)
                Seed();

            // Don't start the scheduler if the app is just being shut down.
            // Starting the scheduler when shutting down causes service restart failures es the service can't start until the scheduler is released.
            if (!shutdown && _scheduler != null)
                ConfigureScheduler(activeinstance);
        }

        /// <summary>
        /// Only logs; the State metadata flag is changed separately through Shutdown.
        /// </summary>
        public void Stop()
        {
            _logger.Info("Stopping Velrania server.");
        }

        /// <summary>
        /// Registers five fixed jobs plus the backup job; the cron expression uses Quartz's
        /// seconds-first form, so the GC job fires at second 30 of minutes 0, 7, 14 … 56 of every
        /// hour.
        /// </summary>
        void ConfigureScheduler(Instance instance)
        {
            _logger.Info("Configuring the job scheduler.");

            _scheduler.ScheduleJob(
                JobBuilder.Create<IdleGCJob>()
                .Build(),
                TriggerBuilder.Create()
                .WithCronSchedule("30 */7 * * * ?")
                .Build()
            );

            _scheduler.ScheduleJob(
                JobBuilder.Create<PurgeExpiredAuthTokensJob>()
                .Build(),
                TriggerBuilder.Create()
                .WithSimpleSchedule(s => s.WithIntervalInMinutes(10).RepeatForever())
                .Build()
            );

            _scheduler.ScheduleJob(
                JobBuilder.Create<PurgeBadLoginsJob>()
                .Build(),
                TriggerBuilder.Create()
                .WithSimpleSchedule(s => s.WithIntervalInHours(1).RepeatForever())
                .Build()
            );

            _scheduler.ScheduleJob(
                JobBuilder.Create<PurgeExpiredDataViewCheckoutsJob>()
                .Build(),
                TriggerBuilder.Create()
                .WithSimpleSchedule(s => s.WithIntervalInMinutes(10).RepeatForever())
                .Build()
            );

            // Statistics collection fires every 5 seconds, by far the shortest interval here.
            _scheduler.ScheduleJob(
                JobBuilder.Create<StatisticsCollectionJob>()
                .Build(),
                TriggerBuilder.Create()
                .WithSimpleSchedule(s => s.WithIntervalInSeconds(5).RepeatForever())
                .Build()
            );

            // Add default backup settings if they don't exist.
            if (instance.BackupSettings == null)
            {
                // Defaults are saved before the trigger is built, because the trigger reads
                // BackupSettings.Schedule; "0 0 * * *" is five-field crontab form and is converted
                // to Quartz syntax below.
                instance.BackupSettings = new BackupSettings
                {
                    Directory = "backup",
                    Enabled = false,
                    Schedule = "0 0 * * *"
                };

                // Flush persists the changed instance so the defaults are found on the next start
                // and this block is skipped.
                _instance.Flush(instance);
            }

            // Add scheduled backup job
            ITrigger trigger = TriggerBuilder.Create()
                                        .WithIdentity("ScheduledBackupJobTriggerKey")
                                        .WithCronSchedule(CrontabUtil.ConvertCronTabToQuartzCronTab(instance.BackupSettings.Schedule))
                                        .ForJob("ScheduledBackupJob")
                                        .Build();

            // The backup job is always scheduled, even when disabled, so it can later be resumed
            // or paused by its fixed key instead of being recreated.
            _scheduler.ScheduleJob(JobBuilder.Create<ScheduledBackupJob>().WithIdentity("ScheduledBackupJob").Build(), trigger);

            // Enable/disable job
            if (instance.BackupSettings.Enabled)
                _scheduler.ResumeJob(JobKey.Create("ScheduledBackupJob"));
            
            else
                _scheduler.PauseJob(JobKey.Create("ScheduledBackupJob"));
        }

        // Can't seed the database if we are updating product as populating the roles from the scheme doesn't work after
        // The database has been constructed.
        void Seed()
        {
            // The seeder is an optional separate executable next to the service; if it is absent,
            // seeding is skipped without a message.
            var seeder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Velrania.Server.Seed.exe");

            if (File.Exists(seeder))
            {
                _logger.Debug("Starting the database seeder.");

                var proc = new System.Diagnostics.Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = seeder
                    }
                };

                // Only /skipdata is passed through to the seeder.
                if (args.GetArgValue<bool>("/skipdata"))
                    proc.StartInfo.Arguments = String.Join(" ", new[] { "/skipdata" });

                // The seeder is started without waiting for it to exit, so Start carries on to
                // scheduler set-up while seeding runs.
                proc.Start();
                proc.Dispose();
            }
        }

        /// <summary>
        /// Called on every start, new or existing instance, before Seed, which may need the
        /// runtime.
        /// </summary>
        void UpdateJsRuntime()
        {
            try
            {
                // Installs the embedded runtime zip as the admin user created under id "user/1";
                // any failure, including a missing resource, only logs a warning.
                _admin.InstallJsRuntime("user/1",
                typeof(InitializationService).Assembly.
                GetManifestResourceStream("Velrania.Server.Service.Resources.JsRuntime.zip"), false);
            }
            catch
            {
                _logger.Warn("Can't find embedded jsruntime.");
            }
        }

        /// <summary>
        /// Fills in the ADFS template once and leaves any value already in the instance settings
        /// untouched.
        /// </summary>
        void InitializeAdfsSoapMessage(Instance instance)
        {
            try
            {
                // TryGetValue assigns this variable in every case; when the key is absent it is
                // read fresh from the embedded resource below.
                string sts_template = null;

                // Don't override the template if it's in the DB
                if (instance.Settings.TryGetValue("adfs_sts_template", out sts_template))
                    return;

                // The template lives in the Core assembly, not this one; if the resource is
                // missing the StreamReader constructor throws and the catch below logs it.
                using (var reader = new StreamReader(typeof(Core.Services.AdministrationSevice).Assembly.GetManifestResourceStream("Velrania.Server.Core.Resources.AdfsSoapMessage.xml")))
                {
                    sts_template = reader.ReadToEnd();
                }

                if (sts_template != null)
                {
                    instance.Settings.Add("adfs_sts_template", sts_template);
                    // Flush writes the added setting back, so later starts return early at the
                    // TryGetValue check.
                    _instance.Flush(instance);
                }

                else
                {
                    _logger.Warn("Can't find adfs soap message template.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error initializing adfs soap message template: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Removes every index name the store reports, across the full paging range, not just the
        /// ones this service defines.
        /// </summary>
        void DeleteIndexes()
        {
            string[] indexes = _store.DatabaseCommands.GetIndexNames(0, int.MaxValue);

            foreach (string index in indexes)
            {
                _logger.Info("Deleting index {0}...", index);
                _store.DatabaseCommands.DeleteIndex(index);
            }
        }

        /// <summary>
        /// Creates the index and transform all in one.
        /// If an index or transform has the IndexOrTransformDepricatedAttribute in its annotations the method
        /// will not create it if the schemaversion is equal to or greater than the value of IndexOrTransformDepricatedAttribute
        /// </summary>
        /// <param name="assemblyToScanForIndexingTasks">Assembly to scan for indexing tasks</param>
        /// <param name="documentStore">The doc. store.</param>
        /// <param name="schemaversion">The current version</param>
        void CreateIndexesAndTransformers(Assembly assemblyToScanForIndexingTasks, IDocumentStore documentStore, int schemaversion, bool wait = false)
        {
            // A MEF catalog over the given assembly supplies instances of every exported index and
            // transformer creation task.
            var catalog = new AssemblyCatalog(assemblyToScanForIndexingTasks);
            var container = new CompositionContainer(catalog);

            //Get Indexes
            foreach (AbstractIndexCreationTask index in container.GetExportedValues<AbstractIndexCreationTask>())
            {
                // SingleOrDefault throws if a type carries more than one deprecation attribute.
                object dep = index.GetType().GetCustomAttributes(typeof(IndexOrTransformDepricatedAttribute), true).SingleOrDefault();
                if (dep != null)
                {
                    IndexOrTransformDepricatedAttribute depratt = dep as IndexOrTransformDepricatedAttribute;
                    // The check is inclusive: an attribute value of 12 skips the index at schema
                    // version 12 and above, but creates it at version 11.
                    if (schemaversion >= depratt.DepricatedInSchemaUpdate) continue;
                }
                _logger.Info("Creating index {0}...", index.IndexName);
                index.Execute(documentStore);
            }


            (new RavenDocumentsByEntityName()).Execute(documentStore);


            //Get Transforms
            foreach (AbstractTransformerCreationTask transform in container.GetExportedValues<AbstractTransformerCreationTask>())
            {
                object dep = transform.GetType().GetCustomAttributes(typeof(IndexOrTransformDepricatedAttribute), true).SingleOrDefault();
                if (dep != null)
                {
                    IndexOrTransformDepricatedAttribute depratt = dep as IndexOrTransformDepricatedAttribute;
                    // Transformers use the same inclusive version test as indexes.
                    if (schemaversion >= depratt.DepricatedInSchemaUpdate) continue;
                }
                _logger.Info("Creating transformer {0}...", transform.TransformerName);
                transform.Execute(documentStore);
            }
        }

        /// <summary>
        /// Writes the instance document, then its roles, security, admin user and email templates,
        /// in that order, because the later steps read the stored instance.
        /// </summary>
        void Create(string id, bool seeded, IDictionary<string, string> settings, SecureString password, string productname)
        {
            var stopwatch = Stopwatch.StartNew();

            _logger.Debug("Creating instance {0}...", id);

            // Stale version keys are removed first because Add on a dictionary throws when the key
            // already exists.
            if (settings.Keys.Contains("version"))
                settings.Remove("version");

            if (settings.Keys.Contains("service_version"))
                settings.Remove("service_version");

            // Add the version.
            settings.Add("version", GetMajorVersion());
            // GetServiceVersion adds the build number to the major and minor parts that
            // GetMajorVersion uses.
            settings.Add("service_version", GetServiceVersion());

            // Create the instance.
            Instance instance = new Instance
            {
                Id = id,
                IsPremesis = Boolean.Parse(settings["premesis"]),
                IsSeeded = seeded,
                Settings = settings,
                SupportedDataSources = GetSupportedDataSources().ToArray()
            };

            using (var session = _store.OpenSession())
            {
                // settings must contain "premesis" with a value Boolean.Parse accepts, or creating
                // the instance object above throws before anything is stored.
                session.Store(instance);

                var meta = session.Advanced.GetMetadataFor(instance);
                // Stamping the current schema version means ApplyUpdates on the next start sees no
                // pending updates for a freshly created database.
                meta.Add("Schema-Version", RavenJToken.FromObject(SchemaUpdates.CurrentVersion));

                // The first save stores the document; UpdateAuthorizationPath then changes it and
                // a second save stores that change.
                session.SaveChanges();
                instance.UpdateAuthorizationPath();
                session.SaveChanges();
            }

            // Roles must exist before CreateAdminUser adds the admin to the InstanceAdmin role.
            _auth.CreateRoles(instance);
            _auth.ApplySecurity(instance);
            
            CreateAdminUser(instance, password);

            // After we've saved the admin user, go ahead and create email templates.
            CreateEmailTemplates(productname);

            _logger.Info("Created instance {0}.", id);
            _logger.Elapsed(MethodBase.GetCurrentMethod().Name, stopwatch);
        }

        /// <summary>
        /// The major number is offset by 10000 and floored at 1: assembly version 10003.2 gives
        /// "3.2", while 5.2 gives max(-9995, 1) and so "1.2".
        /// </summary>
        string GetMajorVersion()
        {
            // The entry assembly is preferred, and the executing assembly is used when there is
            // none.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return String.Format("{0}.{1}", Math.Max(asm.GetName().Version.Major - 10000, 1), asm.GetName().Version.Minor);
        }

        string GetServiceVersion()
        {
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return String.Format("{0}.{1}.{2}", Math.Max(asm.GetName().Version.Major - 10000, 1), asm.GetName().Version.Minor, asm.GetName().Version.Build);
        }

        /// <summary>
        /// Every subclass of DataConnection in its own assembly must carry exactly one
        /// DataTypeAttribute, or Single throws and instance creation fails.
        /// </summary>
        string[] GetSupportedDataSources()
        {
            // Add the supported data sources.
            IEnumerable<Type> connections = typeof(DataConnection).Assembly
                .GetTypes()
                .Where(x => x.IsSubclassOf(typeof(DataConnection)));

            return connections.Select(t => 
                t.GetCustomAttributes(typeof(DataTypeAttribute), true)
                .Cast<DataTypeAttribute>()
                .Single()
                .GetName()).ToArray();
        }

        /// <summary>
        /// The id "user/1" is the same one Start and UpdateJsRuntime pass as the acting user, so
        /// this account must exist before those calls succeed.
        /// </summary>
        void CreateAdminUser(Instance instance, SecureString password)
        {
            var user = new User
            {
                Id = "user/1",
                Username = "admin",
                Name = "Server Administrator",
                IsActive = true
            };

            // The user is saved once before its permission is added; the permission's tag
            // "user/1/" is built from the stored Id.
            using (var session = _store.OpenSession())
            {
                session.Store(user);
                session.SaveChanges();

                // This permission lets the user run UpdateUser on its own record, at priority 99.
                user.Permissions.Add(new OperationPermission() { Allow = true, Operation = User.Operation.UpdateUser.ToAuthString(), Priority = 99, Tags = new List<string> { user.Id + "/" } });
                user.UpdateAuthorizationPath();

                session.SaveChanges();
            }

            // Security, password and role membership are applied after the session closes, so the
            // user document is already saved.
            _auth.ApplySecurity(user);

            // With no supplied password the admin account gets the password "admin".
            _users.SetPassword("user/1", "user/1", password ?? "admin".ToSecureString());
            _auth.AddUsersToRoles(instance, new[] { "user/1" }, new Enum[] { Instance.Role.InstanceAdmin });
        }

        /// <summary>
        /// Stores three templates under fixed ids email/1, email/3 and email/2; bracketed tokens
        /// such as [HubName] stay literal in the stored text.
        /// </summary>
        void CreateEmailTemplates(string productname)
        {
            using (var session = _store.OpenSession())
            {
                // share existing user invite template 
                session.Store(new EmailTemplate
                {
                    Body = "[AdderName] has added you to the '[HubName]' " + productname + " dashboard hub. You can use your existing " + productname + " login information to access this hub.\r\n\r\n[AddLink]",
                    Subject = "Welcome to the '[HubName]' " + productname + " Hub!"
                }, "email/1");

                // invite new user template
                session.Store(new EmailTemplate
                {
                    Body = "[InviterName] has invited you to join the '[HubName]' " + productname + " dashboard hub.\r\n\r\nPlease click this link to complete your registration: [InviteLink]",
                    Subject = "Welcome to the '[HubName]' " + productname + " Hub!"
                }, "email/3");

                // forgot password template
                session.Store(new EmailTemplate
                {
                    Body = "Please click this link to reset your password: [ForgotPasswordLink]\r\nIf you did not request to get your password reset, you can ignore this email.",
                    Subject = "Your " + productname + " Password"
                }, "email/2");

                // All three templates are committed in one SaveChanges call.
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Creates the "system" API key only when its document is absent; an existing key is left
        /// unchanged even if the instance id differs.
        /// </summary>
        void EnsureApiKey(string instanceid)
        {
            var jsondoc = _store.DatabaseCommands.Get("Raven/ApiKeys/system");

            if (jsondoc == null)
            {
                // The instance id becomes the key's Secret, and the key gets admin rights on all
                // tenants ("*") and on the system database.
                ApiKeyDefinition key = new ApiKeyDefinition
                {
                    Name = "system",
                    Secret = instanceid,
                    Enabled = true,
                    Databases =
                    {
                        new DatabaseAccess {TenantId = "*", Admin = true, ReadOnly = false},
                        new DatabaseAccess {TenantId = "<system>", Admin = true, ReadOnly = false},
                    }
                };

                // A null etag and empty metadata are passed, so the key is written as a new
                // document.
                _store.DatabaseCommands.Put("Raven/ApiKeys/system", null, RavenJObject.FromObject(key), new RavenJObject());
                _logger.Debug("Created api key {0}.", key.Name);
            }
        }

        /// <summary>
        /// Applies the successive runs of migrations needed to bring the database up to date
        /// </summary>
        /// <param name="execid">The currently logged in user's Id</param>
        /// <returns><c>true</c> if indexes should be deleted, <c>false</c> otherwise.</returns>
        public bool ApplyUpdates(string execid, string instanceid)
        {
            // Returns true whenever the stored schema version differs from the highest known
            // update version; Start then rebuilds the indexes.
            _logger.Info("Checking updates.");

            var allschemaupdates = SchemaUpdates.GetSchemaUpdates(_store);
            var maxversion = allschemaupdates.Max(x => x.Key);
            // A missing Schema-Version is treated as version 1 and written back, so later starts
            // read an explicit value.
            int runningversion = 1;

            // This gets the running version or 1 if the schema version is not in the metadata.
            using (var session = _store.OpenSession())
            {
                Instance instance = session.Load<Instance>(instanceid);
                RavenJObject meta = session.Advanced.GetMetadataFor(instance);

                RavenJToken oldval = null;
                if(!meta.TryGetValue("Schema-Version", out oldval))
                {
                    oldval = new RavenJValue(1);
                    // No version info in the meta, so set version 1.
                    meta.Add("Schema-Version", oldval);
                    session.SaveChanges();
                }
                runningversion = oldval.Value<int>();
            }

            _logger.Info("Schema version: running {0}, current {1}", runningversion, maxversion);

            // Equal versions mean nothing to migrate and the indexes are kept.
            if (runningversion == maxversion)
            {
                return false;
            }

            // Run all transforms in order greater than running version. 
            KeyValuePair<int, Func<int>>[] updatestoapply = allschemaupdates.Where(x => x.Key > runningversion)
                .OrderBy(x => x.Key).ToArray();

            foreach (KeyValuePair<int, Func<int>> update in updatestoapply)
            {
                _logger.Info("Applying update {0}...", update.Key);

                // Each update returns the version it leaves the database at, and that value, not
                // the update's key, is written to the metadata.
                runningversion = update.Value();

                // use a separate session to apply each update, so one bad one doesn't blow up all the rest
                using (var session = _store.OpenSession())
                {
                    // Saving the version right after each update means an exception in a later
                    // update leaves the earlier versions recorded, and the next start resumes from
                    // there.
                    Instance instance = session.Load<Instance>(instanceid);
                    RavenJObject meta = session.Advanced.GetMetadataFor(instance);
                    meta["Schema-Version"] = new RavenJValue(runningversion);
                    session.SaveChanges();
                }
            }
            return true;
        }

        /// <summary>
        /// Writes State "down" on the instance loaded under SettingsUtil.INSTANCE_ID, adding the
        /// key if it is absent.
        /// </summary>
        public void Shutdown()
        {
            using (IDocumentSession session = _store.OpenSession())
            {
                var currentinstance = session.Load<Instance>(SettingsUtil.INSTANCE_ID);
                var meta = session.Advanced.GetMetadataFor(currentinstance);
                if (meta.Keys.Contains("State"))
                    meta["State"] = new RavenJValue("down");
                else
                    meta.Add("State", new RavenJValue("down"));
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Mirror of Shutdown, writing State "up" to the same metadata key.
        /// </summary>
        public void Startup()
        {
            using (IDocumentSession session = _store.OpenSession())
            {
                var currentinstance = session.Load<Instance>(SettingsUtil.INSTANCE_ID);
                var meta = session.Advanced.GetMetadataFor(currentinstance);
                if (meta.Keys.Contains("State"))
                    meta["State"] = new RavenJValue("up");
                else
                    meta.Add("State", new RavenJValue("up"));
                session.SaveChanges();
            }
        }
    }
}
