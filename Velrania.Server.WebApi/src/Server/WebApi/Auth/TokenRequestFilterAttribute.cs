/*
 * Resolves an access token to a user id before a request is handled, and stores that id in the
 * request's Items under "uid" for later code. The token is taken from the "token" query parameter,
 * else from the "des-token" header. The cache is checked first; on a miss, the token service is
 * asked, and a non-empty answer is cached for ApiApplication.CacheTimeout seconds. A missing or
 * unresolvable token ends the response with 401.
 */
using System;
using Velrania.Server.Core.Interfaces;
using ServiceStack.CacheAccess;
using ServiceStack.ServiceHost;

namespace Velrania.Server.WebApi.Auth
{
    public class TokenRequestFilterAttribute : Attribute, IHasRequestFilter
    {
        /// <summary>
        /// Returning the same instance works because the attribute keeps no per-request state.
        /// </summary>
        public IHasRequestFilter Copy()
        {
            return this;
        }

        public int Priority { get { return 0; } }

        public void RequestFilter(IHttpRequest req, IHttpResponse res, object requestDto)
        {
            IAuthenticationTokenService tokens = req.TryResolve<IAuthenticationTokenService>();
            ICacheClient cache = req.TryResolve<ICacheClient>();

            // try resolving token in query string "token=foo" or header "des-token: foo"
            string token = req.QueryString["token"] ?? req.Headers["des-token"];
            if (token != null)
            {
                string cacheKey = ServiceStack.Common.UrnId.CreateWithParts("token", token);
                // A missing or empty cached id falls through to the token service, so an empty
                // entry never counts as authenticated.
                string uid = cache.Get<string>(cacheKey);
                if (!String.IsNullOrEmpty(uid))
                {
                    req.Items["uid"] = uid;
                    return;
                }
                else
                {
                    uid = tokens.ResolveUserId(token);
                    if (!String.IsNullOrEmpty(uid))
                    {
                        // Save token lookup in cache
                        cache.Set<string>(cacheKey, uid, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
                        req.Items["uid"] = uid;
                        return;
                    }
                }
            }

            // token couldn't be resolved, so issue a 401 response and stop processing remaining filters
            // http://en.wikipedia.org/wiki/List_of_HTTP_status_codes
            res.StatusCode = 401;
            res.StatusDescription = "Unauthorized";
            res.Close();
        }
    }
}
