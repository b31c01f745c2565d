using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Threading;
using System.Web.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;

namespace Velrania.Rendering.Common
{
    /// <summary>
    /// Cache configuration settings.
    /// </summary>
    public class CacheConfig
    {
        static readonly object instanceLock = new object();
        const int DefaultInterval = 1200;
        const int DefaultDataInterval = 60;
        const int DefaultMaxSize = 0;

        private static CacheConfig instance = null;
        public static InterDomainData InterDomainData;

        // hidden ctor, use CacheConfig.Current for current config
        private CacheConfig()
        {
            BaseDir = "";
            Settings = new NameValueCollection();
        }

        /// <summary>
        /// Gets the current cache configuration.
        /// </summary>
        public static CacheConfig Current
        {
            get
            {
                if (instance == null)
                {
                    lock (instanceLock)
                    {
                        if (instance == null)
                        {
                            var config = new CacheConfig();
                            if (CacheConfig.InterDomainData != null)
                            {
                                if (CacheConfig.InterDomainData.CacheSettings == null)
                                    throw new InvalidOperationException();

                                config.BaseDir = InterDomainData.CacheBaseDir;
                                config.Settings = InterDomainData.CacheSettings;
                            }
                            else if (WebConfigurationManager.AppSettings != null)
                            {
                                config.BaseDir = GetBaseDir();
                                config.Settings = GetSettings();
                            }
                            instance = config;
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Gets the base dir all config settings are relative to.
        /// </summary>
        public string BaseDir { get; private set; }

        /// <summary>
        /// Gets the config settings inside the appSettings starting with cache..
        /// </summary>
        public NameValueCollection Settings { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the caching is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                var value = (Settings["cache.enabled"] ?? "").ToLower();
                return value == "1" || value == "true";
            }
        }

        /// <summary>
        /// Gets the cache type. Values are: 'file', 'sql', 'azure' or 'memcached'. Default 'file'.
        /// </summary>
        public string CacheType
        {
            get { return Settings["cache.type"] ?? "file"; }
        }

        /// <summary>
        /// Gets the Virtual Path by which objects are returned by HTTP. Typically an IIS Web Application.
        /// </summary>
        public string VirtualPath
        {
            get { return Settings["cache.virtualpath"] ?? ""; }
        }

        /// <summary>
        /// The cache interval.
        /// </summary>
        public TimeSpan Interval
        {
            get
            {
                var interval = DefaultInterval;
                if (!int.TryParse(Settings["cache.interval"], out interval))
                    interval = DefaultInterval;
                return new TimeSpan(0, 0, 0, interval);
            }
        }

        /// <summary>
        /// The max cache size in MByte.
        /// </summary>
        public int MaxSize
        {
            get
            {
                var maxSize = DefaultMaxSize;
                if (!int.TryParse(Settings["cache.maxsize"], out maxSize))
                    maxSize = DefaultMaxSize;
                return maxSize;
            }
        }

        /// <summary>
        /// Gets a value indicating whether dynamic caching is enabled.
        /// </summary>
        public bool IsDataEnabled
        {
            get
            {
                var value = (Settings["cache.data.enabled"] ?? "").ToLower();
                return value == "1" || value == "true";
            }
        }

        /// <summary>
        /// Gets the data interval.
        /// </summary>
        public TimeSpan DataInterval
        {
            get
            {
                var interval = DefaultDataInterval;
                if (!int.TryParse(Settings["cache.data.interval"], out interval))
                    interval = DefaultDataInterval;
                return new TimeSpan(0, 0, 0, interval);
            }
        }

        /// <summary>
        /// Gets the base dir.
        /// </summary>
        /// <returns></returns>
        private static string GetBaseDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Gets the setting from the configuration.
        /// </summary>
        /// <returns></returns>
        private static NameValueCollection GetSettings()
        {
            var config = WebConfigurationManager.AppSettings;
            var settings = new NameValueCollection();
            var prefix = string.Format("{0}.", "cache");
            foreach (string key in config.Keys)
            {
                if (key.StartsWith(prefix))
                {
                    settings.Add(key, config[key]);
                }
            }
            return settings;
        }
    }

    public static class CacheFactory
    {
        static object cacheLock = new object();
        private static Cache cache = null;

        /// <summary>
        /// Gets additional parameters for the cache type.
        /// </summary>
        /// <returns></returns>
        private static NameValueCollection GetCacheTypeParameters()
        {
            var config = CacheConfig.Current;
            var parameters = new NameValueCollection();
            var settings = config.Settings;
            var prefix = string.Format("cache.{0}.", config.CacheType);
            foreach (string key in settings.Keys)
            {
                if (key.StartsWith(prefix))
                {
                    var skey = key.Substring(prefix.Length);
                    var value = settings[key];
                    parameters.Add(skey, value);
                }
            }
            return parameters;
        }

        /// <summary>
        /// Gets the current global cache instance based on CacheConfig.
        /// </summary>
        /// <returns></returns>
        public static Cache GetCache()
        {
            if (cache == null)
                lock (cacheLock)
                {
                    if (cache == null)
                        // prefer known types to avoid type loading exceptions
                        try
                        {
                            switch (CacheConfig.Current.CacheType)
                            {
                                case "file":
                                    cache = new FileSystemCache();
                                    break;
                                case "sql":
                                    cache = new SqlServerCache();
                                    break;
                                case "azure":
                                    cache = new AzureCache();
                                    break;
                                case "memcached":
                                    cache = new MemcachedCache();
                                    break;
                                default:
                                    cache = LoadCacheFromType();
                                    break;
                            }
                            if (cache != null)
                            {
                                var cacheTypeParameters = GetCacheTypeParameters();
                                cache.SetParameters(cacheTypeParameters);
                            }
                        }
                        catch
                        {
                            return new NullCache();
                        }
                }
            return cache ?? new NullCache();
        }

        /// <summary>
        /// Loads the cache from type.
        /// This is a generic way to load a custom cache dynamically. Configure the type in the appSettings like this:
        /// &lt;add key="cache.mytype" value="MyFullyQualifiedTypeName" /&gt;
        /// Or:
        /// &lt;add key="cache.mytype" value="MyFullyQualifiedTypeName, MyAssemblyName" /&gt;
        /// Known cache types: FileSystemCache (=file), SqlServerCache (=sql), AzureCache (=azure) and MemcachedCache (=memcached). Preferred types are resolved locally which is more efficient.
        /// </summary>
        /// <returns></returns>
        private static Cache LoadCacheFromType()
        {
            try
            {
                var config = CacheConfig.Current;
                var typeName = config.Settings[string.Format("cache.{0}", config.CacheType)];
                var type = Type.GetType(typeName);
                if (type == null)
                {
                    // attempt to load from separate domain assembly
                    type = Type.GetType(typeName,
                        AssemblyName => Assembly.LoadFrom(
                            Path.Combine(config.BaseDir,
                            Path.Combine("bin", AssemblyName.Name + ".dll"))),
                        (assembly, name, ignore) => assembly.GetType(name));
                }
                return Activator.CreateInstance(type) as Cache;
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Abstract Cache class
    /// </summary>
    /// <remarks>
    /// File, sql, azure or memcached based caching can be used. A distributed cache is important for
    /// deployments where the file system is not shared.
    /// A concrete Cache instance is generated by CacheFactory.GetCache(). New types have to be added to this factory
    /// method. The key for objects is mostly SHA-1 hash based. See CreateKey(). Do not manually create keys.
    /// </remarks>
    public abstract class Cache
    {
        /// <summary>
        /// Creates an abstract cache instance. The actual instance is created using the factory.
        /// </summary>
        protected Cache()
        {
            Parameters = new NameValueCollection();
        }

        /// <summary>
        /// Gets a value indicating whether the caching is enabled.
        /// </summary>
        public bool IsEnabled { get { return CacheConfig.Current.IsEnabled; } }

        /// <summary>
        /// The cache interval.
        /// </summary>
        public TimeSpan Interval { get { return CacheConfig.Current.Interval; } }

        /// <summary>
        /// Gets a value indicating whether dynamic caching is enabled.
        /// </summary>
        public bool IsDataEnabled
        {
            get
            {
                var config = CacheConfig.Current;
                return IsEnabled && config.IsDataEnabled && config.CacheType != "file";
            }
        }

        /// <summary>
        /// Gets the data interval.
        /// </summary>
        public TimeSpan DataInterval { get { return CacheConfig.Current.DataInterval; } }

        /// <summary>
        /// The max cache size in MByte.
        /// </summary>
        public int MaxSize { get { return CacheConfig.Current.MaxSize; } }

        /// <summary>
        /// Gets the base dir the cache is relative to.
        /// </summary>
        public string BaseDir { get { return CacheConfig.Current.BaseDir; } }

        /// <summary>
        /// Gets the Virtual Path by which objects are returned by HTTP. Typically an IIS Web Application.
        /// </summary>
        public string VirtualPath { get { return CacheConfig.Current.VirtualPath; } }

        /// <summary>
        /// Gets the config settings.
        /// </summary>
        public NameValueCollection Settings
        {
            get { return CacheConfig.Current.Settings; }
        }

        /// <summary>
        /// Generates a unique cache key from the input list.
        /// The object identifers can range from simple object like strings or tuples to
        /// collections or other stateless objects. A SHA1 hash is created from the string representation of the input object, thus
        /// all objects used for input need to override the ToString() method.
        /// </summary>
        /// <remarks>
        /// A SHA1 hash is used for each argument passed in.
        /// Prefix and suffix strings can be passed in to help group files in a similar name space or directory.
        /// </remarks>
        /// <param name="prefix">String used to prefix the hash.</param>
        /// <param name="suffix">String used to suffix the hash.</param>
        /// <param name="list">A list of objects. The string representation is converted to a SHA1 string before
        /// being aggregated for the cache key.</param>
        /// <returns>A string object.</returns>
        public static string CreateKey(string prefix, string suffix, params object[] list)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(prefix);        // create key

            foreach (var item in list)
            {
                sb.Append(item.ToString());
                sb.Append('\0');
            }

            SHA1 x = SHA1.Create();
            var str = new System.Text.UTF8Encoding();
            var hash = x.ComputeHash(str.GetBytes(sb.ToString()));

            sb = new System.Text.StringBuilder();
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2"));
            }

            sb.Append(suffix);

            return sb.ToString();         // return an SHA-1 key
        }

        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        protected NameValueCollection Parameters { get; private set; }

        /// <summary>
        /// Sets the parameters.
        /// </summary>
        /// <param name="parameters"></param>
        public void SetParameters(NameValueCollection parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters");

            this.Parameters = parameters;
        }

        /// <summary>
        /// Adds the specified object to the cache.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        public void Add(string key, object data)
        {
            Add(key, data, this.Interval);
        }

        /// <summary>
        /// Adds the specified  byte array to the cache.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        public void Add(string key, byte[] data)
        {
            Add(key, data, this.Interval);
        }

        /// <summary>
        /// Adds the specified object to the cache.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="data">The object to cache.</param>
        /// <param name="duration">The time to cache the object.</param>
        public void Add(string key, object data, TimeSpan duration)
        {
            Add(key, data, DateTime.Now + duration);
        }

        /// <summary>
        /// Adds the specified  byte array to the cache.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="data">The object to cache.</param>
        /// <param name="duration">The time to cache the object.</param>
        public void Add(string key, byte[] data, TimeSpan duration)
        {
            Add(key, data, DateTime.Now + duration);
        }

        /// <summary>
        /// Adds the specified object to the cache.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        /// <param name="expiration"></param>
        public void Add(string key, object data, DateTime expiration)
        {
            var serialized = BinarySerializer.Serialize(data);
            Add(key, serialized, expiration);
        }

        /// <summary>
        /// Adds the specified raw byte array to the cache.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="data">The object.</param>
        /// <param name="expiration">The date until the object is valid for caching.</param>
        public abstract void Add(string key, byte[] data, DateTime expiration);

        /// <summary>
        /// Removes the object associated with the specified from the cache.
        /// </summary>
        /// <param name="key"></param>
        public abstract void Remove(string key);

        /// <summary>
        /// Returns the object for the specified cache key or null if no such key exists.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public byte[] Get(String key)
        {
            return Get(key, false);
        }

        /// <summary>
        /// Returns the object for the specified cache key or null if no such key exists.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public T Get<T>(String key)
        {
            return Get<T>(key, false);
        }

        /// <summary>
        /// Gets an object for the specified cache key.
        /// </summary>
        /// <remarks>
        /// The <paramref name="allowStale"/> parameter can be used to check if the cache entry is actually still valid. If not, you
        /// should recalculate the associated object.
        /// </remarks>
        /// <param name="key">The key of the object.</param>
        /// <param name="allowStale">Returns items that are stale, too</param>
        /// <returns>The cached raw object or null if no such object was found.</returns>
        public abstract byte[] Get(String key, bool allowStale);

        /// <summary>
        /// Gets an object for the specified cache key.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <remarks>
        /// The <paramref name="allowStale"/> parameter can be used to check if the cache entry is actually still valid. If not, you
        /// should recalculate the associated object.
        /// </remarks>
        /// <param name="key">The key of the object.</param>
        /// <param name="allowStale">Returns items that are stale, too</param>
        /// <returns>The cached object or null if no such object was found.</returns>
        public T Get<T>(String key, bool allowStale)
        {
            var serialized = Get(key, allowStale);
            if (serialized != null)
                return BinarySerializer.Deserialize<T>(serialized);

            return default(T);
        }

        /// <summary>
        /// Returns a value indicating whether the specified key has an object in the cache, but not checking if it's value.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public abstract bool ContainsKey(string key);

        /// <summary>
        /// Purges the cache and removes all items that have expired.
        /// </summary>
        public abstract void Purge();

        /// <summary>
        /// Purges all files without taking expiration into consideration
        /// </summary>
        public abstract void PurgeAll();

        /// <summary>
        /// Gets the size of the cache in byte.
        /// </summary>
        /// <returns>The size of all cache entries in bytes</returns>
        public abstract long GetSize();

        /// <summary>
        /// Gets the last write or update date of the cache item.
        /// This is the same as Add().
        /// </summary>
        /// <returns></returns>
        public abstract DateTime GetDate(string key);

        /// <summary>
        /// Returns the URL of the cache overload.
        /// This path should be mapped as handler!
        /// </summary>
        /// <remarks>
        /// Use CacheConfig.Current.Settings["cache.virtualpath"] to override if deployed in a subfolder!
        /// </remarks>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetRequestPath(string key)
        {
            return string.Format("{0}/{1}", VirtualPath, key);
        }
    }

    /// <summary>
    /// Resolves cache items created by the FileSystemCache to requests.
    /// </summary>
    /// <remarks>
    /// Map 'cache/(.*)' to this Handler in your config.
    /// </remarks>
    public class ImageCacheHandler : IHttpHandler
    {
        /// <summary>
        /// Gets a value indicating whether another request can use the
        /// <see cref="T:System.Web.IHttpHandler"/> instance.
        /// </summary>
        /// <value></value>
        /// <returns>true if the <see cref="T:System.Web.IHttpHandler"/>
        ///     instance is reusable; otherwise, false.</returns>
        public bool IsReusable
        {
            get { return true; }
        }

        /// <summary>
        /// Processes the request.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        public void ProcessRequest(HttpContext context)
        {
            var cache = CacheFactory.GetCache();
            var key = context.Request.FilePath.Split(new char[] { '/' }).Last();

            var data = cache.Get(key, true);
            var response = context.Response;

            if (data == null)
            {
                response.StatusCode = 404;
                response.Flush();
            }
            else
            {
                response.BinaryWrite(data);
                response.ContentType = "image/png";
                response.AddHeader("Content-Length", data.Length.ToString());
                response.Flush();
            }

            // imagecache handler is used in disabled cache mode
            // requests are resolved and purged (flushed)
            if (!cache.IsEnabled)
            {
                cache.Remove(key);
            }
        }
    }

    /// <summary>
    /// Asynchronous variant of the <see cref="ImageCacheHandler"/>.
    /// </summary>
    public class ImageCacheAsyncHandler : IHttpAsyncHandler
    {
        #region IHttpHandler Members

        /// <summary>
        /// Gets a value indicating whether another request can use the
        /// <see cref="T:System.Web.IHttpHandler"/> instance.
        /// </summary>
        /// <value></value>
        /// <returns>true if the <see cref="T:System.Web.IHttpHandler"/>
        ///     instance is reusable; otherwise, false.</returns>
        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Enables processing of HTTP Web requests asynchronously by a custom HttpHandler that implements the System.Web.IHttpAsyncHandler interface.
        /// </summary>
        /// <param name="cb">The System.AsyncCallback to call when the asynchronous method call is complete.</param>
        /// <param name="context">The System.Web.HttpContext that provides references to intrinsic server objects (for example, Request, Response, Session, and Server) used to service HTTP requests.</param>
        /// <param name="extraData">Any extra data needed to process the request.</param>
        /// <returns></returns>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            // Create the custom async object.
            var result = new AsyncOperation(cb, context, extraData);

            // Start the async processing
            result.StartAsyncWork();
            return result;
        }

        /// <summary>
        /// Provides an end method for an asynchronous process.
        /// </summary>
        /// <param name="result">An object that contains information about the status of the process.</param>
        public void EndProcessRequest(IAsyncResult result)
        {
            var operation = result as AsyncOperation;
            if (operation != null && operation.Error != null)
                throw new HttpException(500, operation.Error.Message, operation.Error);
        }

        /// <summary>
        /// Processes the request.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        public void ProcessRequest(HttpContext context)
        {
            // Should not be called synchronously.
            throw new InvalidOperationException();
        }

        #endregion

        /// <summary>
        /// An async state object returned from BeginProcessRequest() and passed to EndProcessRequest().
        /// </summary>
        private class AsyncOperation : IAsyncResult
        {
            private bool completed;
            private object state;
            private AsyncCallback callback;
            private HttpContext context;

            internal Exception Error { get; private set; }

            bool IAsyncResult.IsCompleted { get { return this.completed; } }

            WaitHandle IAsyncResult.AsyncWaitHandle { get { return null; } }

            object IAsyncResult.AsyncState { get { return this.state; } }

            bool IAsyncResult.CompletedSynchronously { get { return false; } }

            public AsyncOperation(AsyncCallback callback, HttpContext context, object state)
            {
                this.callback = callback;
                this.context = context;
                this.state = state;
                this.completed = false;
            } // Constructor 

            public void StartAsyncWork()
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(StartAsyncTask), null);
            }

            private void StartAsyncTask(Object workItemState)
            {
                // real work - streaming data directly to the client
                try
                {
                    var async = new ImageCacheHandler();
                    async.ProcessRequest(context);
                }
                catch (Exception ex)
                {
                    this.Error = ex;
                }

                // Mark the IAsyncResult as completed.
                this.completed = true;

                // Call the AsyncCallback, 
                // to indicate to ASP.NET that the IAsyncResult completed.
                this.callback(this);
            } // StartAsyncTask 
        } // AsyncOperation 
    }
}
