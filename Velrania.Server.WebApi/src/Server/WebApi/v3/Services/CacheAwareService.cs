/*
 * Base for cache-aware services: it holds the per-request cache keys, the caller's id and the
 * response to return when a check stops the request. A derived service sets CacheKey,
 * CacheErrorKey and CacheAccessKey before calling the checks that read them. RequiredArgsMissing,
 * HasCachedError and CannotAccess each return true when the request should stop, with the response
 * left in Error; CacheHit leaves a found value in Cached. CacheSet and CreateCachedError store
 * results and errors for the application's cache timeout. CacheRelateToDashboard lists keys under
 * a per-dashboard entry, which RemoveDashboardRelatedItemsFromCache removes in one call.
 */
using Velrania.Server.Core.Interfaces;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v3;
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.Common.Web;
using ServiceStack.Service;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceModel;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;

namespace Velrania.Server.WebApi.v3.Services
{
    public class CacheAwareService : Service
    {
        /// <summary>
        /// Filled from the request's uid item the first time UserId is read, then reused for the
        /// rest of the request.
        /// </summary>
        string _userid;

        readonly ICacheClient _cache;

        internal CacheAwareService(ICacheClient cache)
        {
            this._cache = cache;
        }

        /// <summary>
        /// Leaves the cache client null, so only members that do not touch the cache can be used.
        /// </summary>
        internal CacheAwareService()
        {

        }

        internal ICacheClient CacheClient
        {
            get { return _cache; }
        }

        internal string UserId
        {
            get
            {
                if (_userid == null)
                {
                    _userid = Request.Items["uid"].ToString();
                }

                return _userid;
            }
        }

        /// <summary>
        /// Set by CacheHit to the value found under CacheKey.
        /// </summary>
        internal object Cached
        {
            get;
            private set;
        }

        internal string CacheKey
        {
            get;
            set;
        }

        internal string CacheErrorKey
        {
            get;
            set;
        }

        internal string CacheAccessKey
        {
            get;
            set;
        }

        /// <summary>
        /// Reads CacheKey as T and keeps any non-null value in Cached; when T is a value type the
        /// null test always passes, so the method returns true.
        /// </summary>
        internal bool CacheHit<T>()
        {
            var cached = _cache.Get<T>(CacheKey);
            if (cached != null)
            {
                this.Cached = cached;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Holds the response from whichever check stopped the request; derived services return it
        /// directly.
        /// </summary>
        internal object Error
        {
            get;
            private set;
        }

        /// <summary>
        /// Stores the item under CacheKey for the application's cache timeout, so CacheKey must be
        /// set first.
        /// </summary>
        internal void CacheSet<T>(T item)
        {
            _cache.Set<T>(CacheKey, item, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
        }

        /// <summary>
        /// Each argument is a lambda such as () =&gt; request.Guid, which is compiled and invoked.
        /// The first null stops the scan and sets error 1100, whose Data is the member name, here
        /// Guid.
        /// </summary>
        internal bool RequiredArgsMissing(params Expression<Func<object>>[] required)
        {
            foreach (var req in required)
            {
                var val = req.Compile().Invoke();
                if (val == null)
                {
                    var key = GetName(req).Split('.').Last();
                    Error = new ErrorResponse
                    {
                        Error = new Error
                        {
                            Code = ErrorCodes.RequiredArgumentMissing,
                            Data = key,
                            Message = "Required argument missing"
                        }
                    };
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A cached error holds either a full response body, which is returned as is, or a status
        /// code, a description and an optional content type, which are rebuilt into an HTTP error.
        /// </summary>
        internal bool HasCachedError()
        {
            var errors = _cache.Get<CachedError>(CacheErrorKey);
            if (errors != null)
            {
                Error = errors.Answer();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The decision is cached under CacheAccessKey as the text True or False, so check runs
        /// only when nothing is stored. A denial sets a 403 Forbidden error and returns true.
        /// </summary>
        internal bool CannotAccess(Func<bool> check)
        {
            var allowed = false;
            var result = _cache.Get<string>(CacheAccessKey);
            if (result == null)
            {
                allowed = check.Invoke();
                _cache.Set(CacheAccessKey, Convert.ToString(allowed), TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
            }
            else
            {
                allowed = Boolean.Parse(result);
            }

            if (allowed == false)
            {
                // 403 error

                Error = new HttpError(HttpStatusCode.Forbidden, "Permission denied");
            }

            return allowed == false;
        }

        /// <summary>
        /// Both overloads store the error under CacheErrorKey for the full cache timeout, so
        /// HasCachedError replays it for later requests that use the same key, and answer it as
        /// HasCachedError does.
        /// </summary>
        internal object CreateCachedError(Error error)
        {
            var cached = new CachedError
            {
                Response = new ErrorResponse { Error = error }
            };

            this._cache.Set(CacheErrorKey, cached, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));

            return cached.Answer();
        }

        internal object CreateCachedError(int statuscode, string statusdescription, string contenttype = null)
        {
            var cached = new CachedError
            {
                StatusCode = statuscode,
                StatusDescription = statusdescription,
                ContentType = contenttype
            };

            this._cache.Set(CacheErrorKey, cached, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));

            return cached.Answer();
        }

        internal void CacheRelateToDashboard(string guid)
        {
            CacheRelateToDashboard(guid, this.CacheKey, this._cache);
        }

        internal void CacheRelateToDashboard(string guid, string relatedkey)
        {
            CacheRelateToDashboard(guid, relatedkey, this._cache);
        }

        /// <summary>
        /// Union adds relatedkey only when it is not already listed, so repeated calls keep a
        /// single entry; the list is stored with no expiry.
        /// </summary>
        internal static void CacheRelateToDashboard(string guid, string relatedkey, ICacheClient cache)
        {
            var dashboardkey = UrnId.CreateWithParts("dashboard", guid);
            var existingkeys = cache.Get<string[]>(dashboardkey);
            if (existingkeys == null)
            {
                existingkeys = new string[] { relatedkey };
            }
            else
            {
                existingkeys = existingkeys.Union(new string[] { relatedkey }).ToArray();
            }

            cache.Set(dashboardkey, existingkeys);
        }

        internal void RemoveDashboardRelatedItemsFromCache(string guid)
        {
            RemoveDashboardRelatedItemsFromCache(guid, this._cache);
        }

        /// <summary>
        /// Removes every key listed for the dashboard and then leaves an empty list in place
        /// instead of deleting the list key.
        /// </summary>
        internal static void RemoveDashboardRelatedItemsFromCache(string guid, ICacheClient cache)
        {
            var dashboardkey = UrnId.CreateWithParts("dashboard", guid);
            var existingkeys = cache.Get<string[]>(dashboardkey);
            if (existingkeys != null)
            {
                cache.RemoveAll(existingkeys);
            }

            // Clear related dashboard items

            cache.Set(dashboardkey, new string[0]);
        }

        /// <summary>
        /// A member lambda boxed to object, for example one returning an int, wraps its body in a
        /// Convert node whose operand is unwrapped here; only member accesses are supported.
        /// </summary>
        private static string GetName(Expression<Func<object>> exp)
        {
            var body = exp.Body as MemberExpression;

            if (body == null)
            {
                var ubody = (UnaryExpression)exp.Body;
                body = ubody.Operand as MemberExpression;
            }

            return body.Member.Name;
        }
    }
}
