/*
 * Reads and writes the single installation document through short-lived RavenDB sessions, one per
 * call, so no state is kept between calls beyond the injected store, authorization service and
 * mapper. Most methods load the fixed installation id, then read or change its settings
 * dictionary, its supported data source list or its metadata, and save within that same session.
 * Version strings come from the entry assembly, and supported data source names come from
 * attributes on connection classes; the Update methods write both into the document. User counting
 * and paging share one filter normalization and go through the authorization service, and each
 * public call logs its elapsed time.
 */
namespace Velrania.Server.Core.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using AutoMapper;
    using Data;
    using Dto;
    using Velrania.Server.Indexes;
    using Interfaces;
    using Raven.Abstractions.Data;
    using Raven.Client;
    using Raven.Client.Connection;
    using Raven.Client.Embedded;
    using Raven.Client.Linq;
    using Transformers;
    using NLog;
    using System.Linq.Expressions;
    using Raven.Abstractions.Exceptions;
    using Attributes;
    using Extensions;
    using Raven.Imports.Newtonsoft.Json.Linq;
    using Util;

    public class InstanceService : IInstanceService
    {
        /// <summary>
        /// Every method opens and disposes its own session from this store, and GetApiUri uses its
        /// concrete type to choose between a local and a remote host.
        /// </summary>
        private readonly IDocumentStore _store;
        private readonly IAuthorizationService _auth;
        private readonly IMappingEngine _mapper;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public InstanceService(IDocumentStore store, IAuthorizationService auth, IMappingEngine mapper)
        {
            _store = store;
            _auth = auth;
            _mapper = mapper;
        }

        public Instance Load(string id)
        {
            var sw = Stopwatch.StartNew();

            Instance ret;

            using (var session = _store.OpenSession())
                ret = session.Load<Instance>(id);

            _logger.Elapsed("Load", sw);

            return ret;
        }

        /// <summary>
        /// Same as Load(id), but always for the fixed installation id, so callers need no id of
        /// their own.
        /// </summary>
        public Instance Load()
        {
            var sw = Stopwatch.StartNew();

            Instance ret;

            using (var session = _store.OpenSession())
                ret = session.Load<Instance>(SettingsUtil.INSTANCE_ID);

            _logger.Elapsed("Load", sw);

            return ret;
        }

        public void PersistSettings(string id, IDictionary<string, string> settings)
        {
            var sw = Stopwatch.StartNew();
            using (var session = _store.OpenSession())
            {
                var instance = session.Load<Instance>(id);

                // Entries with null values are dropped first, so passing null for a key keeps the
                // stored value instead of erasing it.
                var settingswithvalues = settings.Where(x => x.Value != null).ToDictionary(x => x.Key, x => x.Value);
                // Incoming values win and stored keys not sent are kept: stored {a:1,b:2} plus
                // input {a:3,b:null,c:4} gives {a:3,c:4,b:2}, and keys cannot repeat because the
                // Concat skips any key already taken.
                instance.Settings = settingswithvalues
                                        .Concat(instance.Settings.Where(kvp => !settingswithvalues.ContainsKey(kvp.Key)))
                                        .ToDictionary(x => x.Key, x => x.Value);

                session.SaveChanges();
            }
            _logger.Elapsed("PersistSettings", sw);
        }

        public Instance LoadExisting()
        {
            var sw = Stopwatch.StartNew();
            Instance ret = null;
            
            using (var session = _store.OpenSession())
            {                
                // Waiting for non-stale results makes an installation saved just before this call
                // visible; SingleOrDefault returns null when none exists and throws if more than
                // one does.
                var retn = session.Query<Instance>().Customize(x => { x.WaitForNonStaleResultsAsOfNow(); }).SingleOrDefault();
                if (retn != null)
                {
                    ret = retn;
                }                
            }
            _logger.Elapsed("Load", sw);

            return ret;
        }

        public Uri GetApiUri()
        {
            var sw = Stopwatch.StartNew();

            Uri uri;
            string port;
            bool ssl;
            // Only the two setting strings are read inside the session, and the URI is built after
            // it closes.
            using (var session = _store.OpenSession())
            {
                var instance = session.Load<Instance>(SettingsUtil.INSTANCE_ID);
                port = instance.Settings["apiport"];
                ssl = instance.Settings["apiport_using_ssl"] == "true";
            }
            // An embedded store serves the API on localhost; otherwise the host is taken from the
            // store's URL.
            if (_store is EmbeddableDocumentStore) // Local instance
            {
                uri = new Uri(String.Format("http{0}://localhost:{1}/api", ssl ? "s" : "", port));
            }
            else // Remote instance
            {
                // Only the host of the database URL is kept; the scheme and port come from the
                // apiport settings, so "true" for SSL with port 8080 yields https on port 8080 at
                // path /api.
                var rdbUri = new Uri(_store.Url);
                uri = new Uri(String.Format("http{0}://{1}:{2}/api", ssl ? "s" : "", rdbUri.Host, port));
            }

            _logger.Elapsed("GetApiUri", sw);

            return uri;
        }

        public IEnumerable<string> GetSupportedDataSources(string execid)
        {
            var sw = Stopwatch.StartNew();
            IList<string> ret;
            
            using (var session = _store.OpenSession())
                ret = session.Load<Instance>(SettingsUtil.INSTANCE_ID).SupportedDataSources;

            _logger.Elapsed("GetSupportedDataSources", sw);

            return ret;
        }

        string[] GetSupportedDataSources()
        {
            // Scans the assembly that defines DataConnection for every class deriving from it,
            // directly or indirectly.
            var connectionTypes = typeof(DataConnection).Assembly.GetTypes()
                .Where(x => x.IsSubclassOf(typeof(DataConnection)));

            // Each connection class must carry exactly one DataTypeAttribute (inherited ones
            // included), or Single throws and the whole update fails.
            var supportedDataSources = connectionTypes.Select(
                t => t.GetCustomAttributes(typeof(DataTypeAttribute), true).Cast<DataTypeAttribute>().Single()
                .GetName()).ToArray();

            return supportedDataSources;
        }

        public void UpdateSupportedDataSources(string id)
        {
            var sw = Stopwatch.StartNew();

            using (var session = _store.OpenSession())
            {
                var instance = session.Load<Instance>(id);
                // Replaces the stored list outright with the names found by the assembly scan.
                instance.SupportedDataSources = GetSupportedDataSources();
                session.SaveChanges();
            }

            _logger.Elapsed("UpdateSupportedDataSources", sw);
        }

        string GetMajorVersion()
        {
            var executingAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // Major 10003 and minor 2 give "3.2"; a major below 10002 is clamped to 1, so major 5
            // with minor 0 gives "1.0".
            return string.Format("{0}.{1}", Math.Max(executingAssembly.GetName().Version.Major - 10000, 1), executingAssembly.GetName().Version.Minor);
        }

        string GetServiceVersion()
        {
            var executingAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // Same major and minor rule as above plus the build number, so 10003.2.7 gives
            // "3.2.7".
            return string.Format("{0}.{1}.{2}", Math.Max(executingAssembly.GetName().Version.Major - 10000, 1), executingAssembly.GetName().Version.Minor, executingAssembly.GetName().Version.Build);
        }
        

        public void UpdateVersion(string id)
        {
            var sw = Stopwatch.StartNew();

            using (var session = _store.OpenSession())
            {
                var instance = session.Load<Instance>(id);

                try
                {
                    // The old keys are removed first because the Add calls below reject a key that
                    // already exists.
                    instance.Settings.Remove("version");
                    instance.Settings.Remove("service_version");
                }
                catch
                {
                }

                instance.Settings.Add("service_version", GetServiceVersion());
                instance.Settings.Add("version", GetMajorVersion());
                session.SaveChanges();
            }

            _logger.Info("Version is {0}", GetServiceVersion());

            _logger.Elapsed("UpdateVersion", sw);
        }

        public void Flush(Instance instance)
        {
            var sw = Stopwatch.StartNew();

            using (var session = _store.OpenSession())
            {
                var i = session.Load<Instance>(SettingsUtil.INSTANCE_ID);
                // The profile in InstanceMapper ignores Id, so the tracked document keeps its own
                // id while every other field is overwritten from the argument.
                i = _mapper.Map<Instance, Instance>(instance, i);
                session.SaveChanges();
            }

            _logger.Debug("Instace settings saved.");

            _logger.Elapsed("Flush", sw);
        }

        public int GetUserCount(string filter = null, bool wait = false)
        {
            var sw = Stopwatch.StartNew();
            int count = 0;

            // With no filter the count is read from the ItemCounts index entry keyed
            // "users_in_instance" and stays 0 if that entry is absent; with a filter, matching
            // users are fetched through the authorization service and counted.
            if (filter == null)
            {
                using (var session = _store.OpenSession())
                {
                    var results = session.Query<ItemCounts.Result, ItemCounts>();
                    if (wait)
                    {
                        results = results.Customize(x => x.WaitForNonStaleResultsAsOfNow());
                    }
                    var info = results.SingleOrDefault(x => x.Item == "users_in_instance");
                    if (info != null)
                    {
                        count = info.Count;
                    }
                }
            }
            else
            {
                // Lowercases, trims, and strips stars and double quotes, so " An*n\" " becomes
                // "ann".
                filter = filter.ToLower().Trim().Replace("*", "").Replace("\"", "");
                if (filter == string.Empty)
                {
                    // Input made only of spaces, stars or quotes ends as a null lookup, and the
                    // count still goes through the authorization service rather than the index.
                    filter = null;   
                }
                else
                {
                    // Wraps the term for a contains-style match, so "ann" becomes "*ann*".
                    filter = "*" + filter + "*";
                }

                //trim out the stuff we don't need
                count = _auth.GetSecureItems(searchinpaths: null, entitytype: "Users",
                    filter: x => x.Tag.StartsWith("admin:") == false, search: x => x.Tag, searchterms: filter,
                    orderby: (x) => x.Tag, wait: wait, skip: 0, take: int.MaxValue).Count();
            }

            // Users whose tag starts with "admin:" are never counted, and skip 0 with take
            // int.MaxValue walks the whole result before counting.
            _logger.Elapsed("GetUserCount", sw);

            return count;
        }

        public Object GetUsers(string execid, int pagesize, int page, string filter = null, bool wait = false)
        {
            var sw = Stopwatch.StartNew();

            var members = new MemberDto[0];

            // The permission check runs before any filtering or querying.
            if (!_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID))
            {
                // On denial a message string is returned instead of an array, which is why the
                // return type is Object.
                return "Permission denied.";
            }                   
     
            // Same normalization as GetUserCount, so an empty or all-star term means an unfiltered
            // page.
            if (filter != null)
            {
                filter = filter.ToLower().Trim().Replace("*", "").Replace("\"", "");
                if (filter == string.Empty)
                {
                    filter = null;
                }
                else
                {
                    filter = "*" + filter + "*";
                }
            }
          
            IEnumerable<UserDto> users;

            if (filter != null)
            {
                // Pages are zero-based: pagesize 20 and page 2 skip 40 users and take the next 20,
                // excluding "admin:" tags.
                users = _auth.GetSecureItems<UserDto, UserTransformer>(
                    searchinpaths: null, entitytype: "Users", filter: x => x.Tag.StartsWith("admin:") == false,
                    search: x => x.Tag, searchterms: filter, orderby: (x) => x.Tag, skip: pagesize*page, take: pagesize,
                    wait: wait);
            }
            else
            {
                // Without a term neither a secondary index nor a lookup is passed, so the page
                // covers all non-admin users.
                users = _auth.GetSecureItems<UserDto, UserTransformer>(
                    searchinpaths: null, entitytype: "Users", filter: x => x.Tag.StartsWith("admin:") == false,
                    search: null, searchterms: null, orderby: (x) => x.Tag,
                    skip: pagesize*page, take: pagesize,
                    wait: wait);
            }

            


            // Inactive users get a null Username, while their email, name and flags are still
            // returned.
            members = users.Select(u => new MemberDto
            {
                Email = u.Email,
                Username = u.IsActive ? u.Username : null,
                Name = u.Name,
                IsActive = u.IsActive,
                UserId = u.Id,
                IsPasswordSet = u.IsPasswordSet
            }).ToArray();

            _logger.Elapsed("GetUsers", sw);

            return members;
        }

        public string GetState()
        {
            using (var session = _store.OpenSession())
            {
                var instance = session.Load<Instance>(SettingsUtil.INSTANCE_ID);
                // The state is read from the document's metadata rather than from the Instance
                // fields.
                return session.Advanced.GetMetadataFor(instance)["State"].Value<string>();
            }
        }

      

    }
}
