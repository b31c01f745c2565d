/*
 * Base class for every output type. A subclass builds the request data and calls Serve. Serve
 * answers dynamic HTML from the cache when a complete, fresh entry exists; otherwise it sends the
 * request to a rendering server obtained from Utils. Results and errors pass through
 * CacheProcessResponse, which stores newly rendered HTML and images, then hands off to the
 * subclass ProcessResponse to write the reply with a Write method. A failed connection goes
 * through HandleConnectionFailure, which disables that server and calls Serve again until no
 * retries remain. Each instance serves one request and carries its state in fields between these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Xml.Xsl;
using System.Text;
using Velrania.Rendering.Common;
using Wellara.MultipartReader;

namespace Velrania.Rendering.Server
{
    public abstract class DashboardOutput
    {
        /// <summary>
        /// Every Write method completes this in its finally block, so it must be set before any
        /// response is written.
        /// </summary>
        internal AsyncRequestState RequestState;
        public HttpContext context;
        public Parameters parameters;
        /// <summary>
        /// Serve and CacheProcessResponse both replace this, and the subclass ProcessResponse
        /// receives the same object as an argument.
        /// </summary>
        internal InterDomainData idd;

        internal static NLog.Logger logger = NLog.LogManager.GetLogger("Server");

        /// <summary>
        /// Set from idd.XamlFile in Serve and used only in log messages.
        /// </summary>
        private string instanceName = string.Empty;
        /// <summary>
        /// renderWidth, renderHeight and xamlFile keep Serve's arguments so HandleConnectionFailure
        /// can call Serve again with the same values.
        /// </summary>
        private double renderWidth;
        private double renderHeight;
        internal string xamlFile;

        /// <summary>
        /// Seconds. It sets both the minimum gap between cache purges and the lifetime of the fast
        /// query record, so a cached page is reused without re-rendering for at most this long
        /// after the render that wrote the record.
        /// </summary>
        private const int CachePurgeInterval = 60;

        private NetworkClient client;
        /// <summary>
        /// Both keys are set in Serve only for cached dynamic HTML. masterKey names the index
        /// entry, a serialized array of cache keys with the HTML first and then the images. fastKey
        /// names the short-lived record that marks that entry as fresh.
        /// </summary>
        private string masterKey;
        private string fastKey;
        private DashboardItem dashboard;
        private bool hasCache = false;
        private UTF8Encoding encoding = new UTF8Encoding();

        /// <summary>
        /// The server used by the current attempt; HandleConnectionFailure passes it to
        /// Utils.TryDisableServer before retrying.
        /// </summary>
        private RenderingServer currentRenderingServer = null;
        /// <summary>
        /// Starts at Utils.ServerCount and drops by one per failed connection. With 3 servers,
        /// failures on the first and second attempts each trigger a retry, and a third failure
        /// returns 503.
        /// </summary>
        private int retriesRemaining;

        public DashboardOutput()
        {
            this.retriesRemaining = Utils.ServerCount;
        }

        /// <summary>
        /// Records the arguments, runs the throttled purge, merges request arguments through
        /// ParamsHandler, then either answers from cache or sends the request to a rendering
        /// server. When the request is sent, this method writes no response itself. An exception
        /// inside the try block becomes idd.Error, with 503 when no server is available and 500
        /// otherwise, and is delivered through CacheProcessResponse.
        /// </summary>
        public void Serve(double pWidth, double pHeight, string pXamlFile, InterDomainData pIdd)
        {
            renderWidth = pWidth;
            renderHeight = pHeight;
            xamlFile = pXamlFile;
            idd = pIdd;

            instanceName = idd.XamlFile;
            PurgeCache(instanceName);
            
            ParamsHandler paramsHandler = new ParamsHandler(false);
            idd.Arguments = paramsHandler.ProcessRequest(context);

            Cache cache = CacheFactory.GetCache();

            try
            {
                // The lowercased name is written to parameters.xamlFile below, before
                // ConstructToken reads it.
                string localXamlFile = pXamlFile.ToLower();


                if (cache.IsEnabled)
                {
                    // Only dynamic HTML is looked up in the cache. Thumbnails carry
                    // __LocalThumbnail, and other delivery modes always go to a rendering server.
                    if ((idd.DeliveryMode == DeliveryMode.DynamicHtml) && (idd.Command != "__LocalThumbnail"))
                    {
                        // fast query key
                        fastKey = Cache.CreateKey("dashboard_",
                                                  ".cache",
                                                  idd.CreateCacheKey(true));

                        masterKey = Cache.CreateKey("dashboard_",
                                                    ".index",
                                                    idd.CreateCacheKey(true));

                        // A hit needs both a complete index and a live fast record. If the index
                        // is complete but the fast record has expired, the request falls through
                        // and is rendered again, which rewrites the entry.
                        if (IsCacheComplete(cache, masterKey))
                        {
                            idd.CacheDate = cache.GetDate(masterKey).ToUniversalTime();
                            logger.Info("DashboardOutput retrieved from cache (key: {0}) for {1}", masterKey, instanceName);
                            
                            if (cache.ContainsKey(fastKey))
                            {
                                // Clearing fastKey stops CacheProcessResponse from renewing the
                                // record on this hit, so it still expires CachePurgeInterval
                                // seconds after the render that wrote it.
                                fastKey = null;

                                idd.CacheValid = true;
                                CacheProcessResponse(idd);
                                return;
                            }
                        }
                    }
                }

                parameters.xamlFile = localXamlFile;
                logger.Info("DashboardOutput sending request to service for {0}", instanceName);

                if (!string.IsNullOrEmpty(Utils.AppSetting("extratokenparam")))
                {
                    string serviceId = ConstructToken();
                }

                // Get Rendering Server
                currentRenderingServer = Utils.GetRenderingServer();
                if (currentRenderingServer != null)
                {
                    client = new NetworkClient(currentRenderingServer);
                    if (client != null)
                    {
                        client.SendData(this, idd);
                    }
                    else
                    {
                        throw new Exception(
                            string.Format("Could not make a NetworkClient from RenderingServer {0}, {1}:{2}",
                                          currentRenderingServer.Name,
                                          currentRenderingServer.Address,
                                          currentRenderingServer.Port)
                            );
                    }
                }
                else
                {
                    throw new RenderingServerUnavailableException("Did not obtain an available RenderingServer from config.");
                }
            }
            catch (Exception e)
            {
                logger.Info("DashboardOutput failed to serve request. {0}\n{1}", instanceName, e);
                int httpStatusCode = e is RenderingServerUnavailableException
                                         ? (int)System.Net.HttpStatusCode.ServiceUnavailable
                                         : (int)System.Net.HttpStatusCode.InternalServerError;
                idd.Error = new Error(e, httpStatusCode);
                CacheProcessResponse(idd);
            }
        }

        /// <summary>
        /// The index entry holds a serialized array of cache keys. The entry counts as complete
        /// only when every listed key is still present, so one expired image forces a re-render; an
        /// empty array counts as complete.
        /// </summary>
        private bool IsCacheComplete(Cache cache, string masterKey)
        {
            if (!cache.ContainsKey(masterKey))
                return false;

            var fileKeys = BinarySerializer.Deserialize<string[]>(cache.Get(masterKey));

            foreach (string key in fileKeys)
            {
                if (!cache.ContainsKey(key))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Called when the current server cannot be reached. The server goes to
        /// Utils.TryDisableServer, one retry is used, and Serve runs again with the stored
        /// arguments, which fetches a server anew. Once the count reaches zero, a 503 error goes
        /// through CacheProcessResponse.
        /// </summary>
        internal void HandleConnectionFailure()
        {
            if (currentRenderingServer != null)
            {
                Utils.TryDisableServer(currentRenderingServer);
            }

            retriesRemaining--;
            if (retriesRemaining > 0)
            {
                Serve(renderWidth, renderHeight, xamlFile, idd);
            }
            else
            {
                Exception e = new Exception("Could not contact a rendering server.");
                logger.Info("DashboardOutput exhausted server list. {0}\n{1}", instanceName, e);

                int httpStatusCode = (int) System.Net.HttpStatusCode.ServiceUnavailable;

                idd.Error = new Error(e, httpStatusCode);
                CacheProcessResponse(idd);
            }
        }

        #region cached response processing

        /// <summary>
        /// Single path for every result, whether cached, rendered or failed. For successful dynamic
        /// HTML it either reads the page back from the cache (CacheValid, set by Serve on a hit) or
        /// stores the new page and its images; any cache exception becomes idd.Error. It always
        /// ends by calling the subclass ProcessResponse.
        /// </summary>
        internal void CacheProcessResponse(InterDomainData _idd)
        {
            Cache cache = CacheFactory.GetCache();
            this.idd = _idd;

            if (idd.Error == null &&
                idd.DeliveryMode == DeliveryMode.DynamicHtml &&
                idd.Command != "__LocalThumbnail")
            {
                try
                {
                    if (idd.CacheValid)
                    {
                        // keys[0] is the HTML entry, because the index is written with the HTML
                        // key first.
                        string[] keys = BinarySerializer.Deserialize<string[]>(cache.Get(masterKey, true));
                        string html = encoding.GetString(cache.Get(keys[0], true));

                        idd.Data = html;

                        // Failures while renewing the fast record are ignored, since the page is
                        // already in idd.Data.
                        try
                        {
                            // update fast query record only if app is using default query
                            if (cache.IsEnabled &&
                                string.IsNullOrEmpty(idd.Command) &&
                                !string.IsNullOrEmpty(fastKey))
                            {
                                // query records expire very soon
                                // ex. when cache updates just after its fast query record expires
                                // application shouldn't return stale data from every node in the farm
                                cache.Add(fastKey, DateTime.UtcNow, TimeSpan.FromSeconds(CachePurgeInterval));
                            }
                        }
                        catch
                        { }
                    }
                    else
                    {
                        // With caching off the interval is zero, so the expiration is the current
                        // time.
                        TimeSpan interval = (cache.IsEnabled ? cache.Interval : TimeSpan.Zero);
                        idd.CacheExpiration = DateTime.Now + interval;

                        // Images are added before the command check, so they are added for
                        // non-default queries too.
                        IList<string> dashImageKeys = CacheDashboardImages(cache, idd);

                        // Only default queries, with an empty Command, get an HTML entry and an
                        // index.
                        if (cache.IsEnabled && string.IsNullOrEmpty(idd.Command))
                        {
                            byte[] dashHtmlData = encoding.GetBytes(idd.Data);
                            // Each render gets a new GUID key, so a new render never overwrites
                            // HTML that an older index still lists; old entries simply expire.
                            string dashKey = Cache.CreateKey("dashboard_",
                                                             ".html", 
                                                             Guid.NewGuid().ToString());

                            bool cacheAddedSuccess = false;

                            try
                            {
                                cache.Add(dashKey, dashHtmlData, idd.CacheExpiration);
                                cacheAddedSuccess = true;
                            }
                            catch (Exception e)
                            {
                                logger.Warn(string.Format("DashboardOutput failed to write item with key '{0}' to cache.", dashKey), e);
                            }

                            // The index is written only after the HTML entry was stored, so it
                            // never lists an HTML key that failed to store.
                            if (cacheAddedSuccess)
                            {
                                // Union keeps the HTML key first and drops duplicate image names;
                                // the cache-hit branch above relies on that order.
                                string[] fileKeys = (new string[] { dashKey }).Union(dashImageKeys).ToArray();
                                byte[] indices = BinarySerializer.Serialize(fileKeys);
                                cache.Add(masterKey, indices, idd.CacheExpiration);

                                logger.Info("DashboardOutput saved to cache (key: {0}) for {1}", masterKey, instanceName);

                                string defaultKey = Cache.CreateKey("dashboard_",
                                                                    ".index",
                                                                    idd.CreateCacheKey(true));

                                if (masterKey != defaultKey)
                                {
                                    cache.Add(defaultKey, indices, idd.CacheExpiration);

                                    logger.Info("DashboardOutput duplicated to cache (key: {0}) for {1}",
                                                defaultKey,
                                                instanceName);
                                }

                                // If this fails, the index has no fast record, so the next request
                                // renders again.
                                try
                                {
                                    // create a fast query record for default queries
                                    cache.Add(fastKey, DateTime.UtcNow, TimeSpan.FromSeconds(CachePurgeInterval));
                                }
                                catch
                                { }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    idd.Error = new Error(e);
                }
            }

            ProcessResponse(idd);
        }

        /// <summary>
        /// Stores each image under its own Name as the key, with the response's expiration. The
        /// names are returned so they are listed in the index and checked by IsCacheComplete.
        /// </summary>
        private IList<string> CacheDashboardImages(Cache cache, InterDomainData idd)
        {
            List<string> imageKeys = new List<string>();

            //cache all dashboard provided images
            foreach (DashboardImage img in idd.ImageData)
            {
                string key = img.Name;
                cache.Add(key, img.Data, idd.CacheExpiration);
                imageKeys.Add(key);
            }

            return imageKeys;
        }

        #endregion

        #region token

        /// <summary>
        /// Builds a string from the comma-separated extratokenparam setting, compared
        /// case-insensitively. __aspnetsessionid__ appends the request's AnonymousID, and __xaml__
        /// appends the dashboard name. Any name with a request value appends that value after
        /// Utils.CleanParam. With region,__xaml__ and region=west, the result is west followed by
        /// the dashboard name. An empty result becomes default.
        /// </summary>
        private string ConstructToken()
        {
            StringBuilder token = new StringBuilder();

            string[] arguments = Utils.AppSetting("extratokenparam").Split(',');

            foreach (string argument in arguments)
            {
                if (argument.ToLower() == "__aspnetsessionid__")
                {
                    token.Append(context.Request.AnonymousID);
                }

                if (argument.ToLower() == "__xaml__")
                {
                    token.Append(parameters.xamlFile);
                }

                if (!string.IsNullOrEmpty(argument) && !string.IsNullOrEmpty(context.Request[argument]))
                {
                    token.Append(Utils.CleanParam(context.Request[argument]));
                }
            }

            if (token.Length == 0)
            {
                token.Append("default");
            }

            return token.ToString();
        }
        #endregion

        #region cache administration

        /// <summary>
        /// Shared by all instances: the time the last purge was queued.
        /// </summary>
        private static DateTime lastCachePurge = DateTime.MinValue;
        private static readonly object cachePurgeLock = new object();

        /// <summary>
        /// Queues Cache.Purge on the thread pool at most once per CachePurgeInterval across all
        /// requests. The time is checked before the lock and again inside it, so threads arriving
        /// together queue only one purge. After a purge queued at 10:00:00, the next can be queued
        /// after 10:01:00. Purge errors are swallowed, and the purge is skipped while the
        /// application domain is unloading.
        /// </summary>
        private void PurgeCache(string instanceName)
        {
            if (lastCachePurge.AddSeconds(CachePurgeInterval) < DateTime.Now)
            {
                bool entered = false;
                try
                {
                    // This overload sets entered only when the lock is taken, so the finally block
                    // never exits a lock it does not hold.
                    Monitor.Enter(cachePurgeLock, ref entered);
                    if (lastCachePurge.AddSeconds(CachePurgeInterval) < DateTime.Now)
                    {
                        ThreadPool.QueueUserWorkItem((o) =>
                            {
                                try
                                {
                                    if (!Thread.GetDomain().IsFinalizingForUnload())
                                    {
                                        CacheFactory.GetCache().Purge();
                                    }
                                }
                                catch { }
                            });

                        lastCachePurge = DateTime.Now;
                    }

                }
                finally
                {
                    // release the lock
                    if (entered) Monitor.Exit(cachePurgeLock);
                }
            }
        }
        #endregion

        #region idd creation

        /// <summary>
        /// Maps Parameters to a new InterDomainData. The delivery mode is PdfFile without a web
        /// context, the mode named by the output parameter when one is given, and DynamicHtml
        /// otherwise. The XAML name is lowercased, and the expiration is now plus the cache
        /// interval, or zero when caching is off. alwayscallpagector is true only for the text true
        /// in any case. Filters are copied into a new dictionary, and ImageData starts empty.
        /// </summary>
        public InterDomainData ConstructInterDomainData(HttpContext context, Parameters p)
        {
            DeliveryMode deliveryMode;

            if (context == null)
            {
                // if we're not being called from a web context, we are
                // being asked to create a pdf to an arbitrary file.
                deliveryMode = DeliveryMode.PdfFile;
            }
            else if (!string.IsNullOrEmpty(p.output))
            {
                deliveryMode = Utils.GetDeliveryModeFromString(p.output);
            }
            else
            {
                deliveryMode = DeliveryMode.DynamicHtml;
            }

            // get cache settings
            Cache cache = CacheFactory.GetCache();
            TimeSpan interval = (cache.IsEnabled ? cache.Interval : TimeSpan.Zero);

            bool alwaysCallCtor = false;
            string s = Utils.AppSetting("alwayscallpagector");
            if (!string.IsNullOrEmpty(s) && s.ToLower() == "true")
            {
                alwaysCallCtor = true;
            }

            return new InterDomainData
                                       {
                                           FirstLoad = p.firstLoad,
                                           XamlFile = p.xamlFile.ToLower(),
                                           Layout = p.layout,
                                           Token = p.token,
                                           Width = p.width,
                                           Height = p.height,
                                           DataContext = p.datacontextJSON,
                                           LoadPartial = p.loadPartial,
                                           Scale = p.scale,
                                           Command = p.command,
                                           CommandParameter = p.commandparam,
                                           Device = p.device,
                                           DeliveryMode = deliveryMode,
                                           DevicePixelRatio = p.devicePixelRatio,
                                           NoJs = p.nojs,
                                           CacheBaseDir = cache.BaseDir,
                                           CacheSettings = cache.Settings,
                                           CacheExpiration = DateTime.Now + interval,
                                           CacheDate = DateTime.MinValue,
                                           CacheValid = false,
                                           RestQuery = p.restQuery,
                                           RootPanel = p.rootPanel,
                                           Filters = p.filters.ToDictionary(entry => entry.Key, entry => entry.Value),
                                           CookieParameters = Utils.AppSetting("cookieargparams").Split(','),
                                           AlwaysCallCtor = alwaysCallCtor,
                                           BrowserUserAgent = context != null ? context.Request.UserAgent : null,
                                           ImageData = new List<DashboardImage>()
                                       };
        }

        #endregion

        #region response delivery

        /// <summary>
        /// Writes the error message as plain text with its HTTP status. TrySkipIisCustomErrors
        /// keeps IIS from replacing that body with its own error page. Write failures are
        /// swallowed, and the request is completed either way.
        /// </summary>
        public void WriteErrorResponse(HttpContext context, Error error)
        {
            try
            {
                try
                {
                    context.Response.TrySkipIisCustomErrors = true;
                    context.Response.StatusCode = error.HttpStatusCode;
                    context.Response.StatusDescription = error.Message;
                    context.Response.ContentType = "text/plain";

                    string errorString = error.Message;
                    context.Response.Output.Write(errorString);
                    logger.Error(errorString);
                }
                catch {}
            }
            finally
            {
                RequestState.Complete(false);
            }
        }

        /// <summary>
        /// Successful text replies go out with no-cache headers and an already-expired date;
        /// RequestState is completed even if writing fails.
        /// </summary>
        public void WriteResponse(HttpContext context, string response, string contentType)
        {
            try
            {
                try
                {
                    context.Response.CacheControl = "no-cache";
                    context.Response.AddHeader("Pragma", "no-cache");
                    context.Response.Expires = -1;
                    context.Response.ContentType = contentType;
                    context.Response.Output.Write(response);
                }
                catch {}
            }
            finally
            {
                RequestState.Complete(false);
            }
        }

        /// <summary>
        /// Works like WriteResponse for binary bodies, adding an explicit Content-Length and a
        /// flush.
        /// </summary>
        public void WriteByteResponse(HttpContext context, byte[] response, string contentType)
        {
            try
            {
                try
                {
                    context.Response.CacheControl = "no-cache";
                    context.Response.AddHeader("Pragma", "no-cache");
                    context.Response.Expires = -1;
                    context.Response.ContentType = contentType;

                    context.Response.AddHeader("Content-Length", response.Length.ToString());
                    context.Response.BinaryWrite(response);

                    context.Response.Flush();
                }
                catch {}
            }
            finally
            {
                RequestState.Complete(false);
            }
        }

        #endregion

        #region overrideable base class methods

        public abstract void ProcessRequest(HttpContext context, Parameters parameters);

        public abstract void ProcessResponse(InterDomainData idd);

        public void Unload()
        {
            return;
        }

        #endregion

        #region formatters

        public string FormatError(Error error)
        {
            return string.Format("ERROR: {0}",
                                 error.ToString());
        }

        #endregion
    }
}
