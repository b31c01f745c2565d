/*
 * Returns a dashboard's XML definition as text, using the same read path as the asset service. A
 * per-user cached error is replayed, and a user with a cached grant gets the shared cached
 * definition. Otherwise the definition is loaded, checked and cached, and its key is added to the
 * dashboard's key list. Errors, the definition and the grant all expire after 60 seconds.
 */
using System;
using System.Linq;
using ServiceStack.ServiceInterface;
using Velrania.Server.Core.Interfaces;
using ServiceStack.Common;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v2;
using ServiceStack.CacheAccess;
using ServiceStack.ServiceHost;

namespace Velrania.Server.WebApi.v2.Services
{
    [Auth.TokenRequestFilter]
    public class DefinitionService : Service
    {
        IDashboardService _dashboards;
        readonly ICacheClient _cache;

        public DefinitionService(IDashboardService dashboards, ICacheClient cache) {
            _dashboards = dashboards;
            _cache = cache;
        }

        public object Get(DefinitionRequest request)
        {
            var cacheKey = UrnId.CreateWithParts("definition", request.Guid);
            // The error and access keys include the uid, while the definition key is shared by all
            // users.
            var cacheErrorKey = UrnId.CreateWithParts("definition-error", Request.Items["uid"].ToString(), request.Guid);
            var cacheAccessKey = UrnId.CreateWithParts("definition-access", Request.Items["uid"].ToString(), request.Guid);

            DefinitionResponse response = null;

            // Was there an error authenticating the user for the dashboard?

            var cachederrors = _cache.Get<object>(cacheErrorKey);
            if (cachederrors != null)
            {
                return cachederrors;
            }

            // Should we attempt to load from cache?

            var hasaccess = _cache.Get<bool>(cacheAccessKey);
            // A stored true is needed to use the shared copy; a missing entry reads as false and
            // forces a load.
            if (hasaccess)
            {
                response = _cache.Get<DefinitionResponse>(cacheKey);
            }

            // Do we still need the response object?

            if (response == null)
            {
                // Do the work

                var result = _dashboards.GetDashboardDefinition(Request.Items["uid"].ToString(), request.Guid);

                // Hit a null response (dashboard doesn't exist?)

                object outsideerror = null;

                // A null result means no definition was found and gives error 3000; a text result
                // gives an error with no code or message, so the text is never sent.
                if (result == null)
                {
                    outsideerror = new DefinitionResponse { Error = new Error { Code = ErrorCodes.DashboardDefinitionNotFound, Message = "Dashboard definition not found" } };
                }
                // Only if in debug - generated exception message
                else if (result is string)
                {
                    outsideerror = new DefinitionResponse { Error = new Error() };
                }

                // Did we hit an error loading?

                if (outsideerror != null)
                {
                    // Add leaves an entry that is already present, and the short expiry allows a
                    // retry soon.
                    _cache.Add(cacheErrorKey, outsideerror, TimeSpan.FromSeconds(60)); // Short cache timeout

                    return outsideerror;
                }

                // Any other result is taken to be an XElement and serialised to XML text.
                response = new DefinitionResponse { Definition = (result as System.Xml.Linq.XElement).ToString() };

                // Save responses

                _cache.Set(cacheKey, response, TimeSpan.FromSeconds(60));
                // The grant expires with the cached definition, so both are refreshed together.
                _cache.Set(cacheAccessKey, true, TimeSpan.FromSeconds(60)); // Respond to request for dashboard

                // Listing the key under the dashboard lets a delete clear this definition.
                v3.Services.CacheAwareService.CacheRelateToDashboard(request.Guid, cacheKey, _cache);
            }

            // Both paths end here, serialised for the client's requested format and compression.
            return this.RequestContext.ToOptimizedResult(response);
        }
    }
}
