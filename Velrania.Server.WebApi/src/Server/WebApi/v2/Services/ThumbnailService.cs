/*
 * Serves a dashboard thumbnail as PNG bytes after checking the caller's access, using the cache at
 * three levels: a failure result per dashboard, size and user; the access result per dashboard and
 * user; and the image bytes per dashboard and size. A cached failure is returned before access is
 * checked or bytes are read. Newly produced bytes are also recorded in a list of thumbnail keys
 * kept under the dashboard's urn.
 */
using System;
using System.Linq;
using System.IO;
using ServiceStack.CacheAccess;
using ServiceStack.ServiceInterface;
using ServiceStack.Common;
using ServiceStack.Common.Utils;
using ServiceStack.Common.Web;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v2;

namespace Velrania.Server.WebApi.v2.Services
{
    [TokenRequestFilter]
    public class ThumbnailService : Service
    {
        private readonly IDashboardService _dashboards;

        private readonly ICacheClient _cache;

        public ThumbnailService(IDashboardService dashboards, IAuthorizationService auth, ICacheClient cache)
        {
            _dashboards = dashboards;

            _cache = cache;
        }

        /// <summary>
        /// Retrieves the specified dashboard thumbnail.
        /// </summary>
        /// <param name="request">A thumbnail request object.</param>
        /// <returns>A <see cref="HttpResult"/> object containing the resulting thumbnail image.</returns>
        /// <remarks>
        /// The size parameter specifies the desired thumnail size.
        /// </remarks>
        public object Get(ThumbnailRequest request)
        {
            // The user id comes from Request.Items["uid"]. The error and access keys include it,
            // but the image key below is shared by every user who passes the access check.
            var error = UrnId.CreateWithParts("thumbnail-error", request.Guid, request.Size, Request.Items["uid"].ToString());
            var access = UrnId.CreateWithParts("thumbnail-access", request.Guid, Request.Items["uid"].ToString());

            var key = UrnId.CreateWithParts("thumbnail", request.Guid, request.Size);

            var fault = _cache.Get<object>(error);
            if (fault != null) return fault;

            // Access is cached as the text of a bool, True or False, so bool.Parse can read it
            // back; the entry lasts ApiApplication.CacheTimeout seconds.
            var allow = _cache.Get<string>(access);
            if (allow == null)
            {
                allow = _dashboards.CheckAccess(Request.Items["uid"].ToString(), request.Guid).ToString();
                _cache.Set<string>(access, allow, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
            }

            byte[] output = null;
            
            // When access is denied, the method returns a forbidden result without reading bytes.
            if (!bool.Parse(allow))
                return new HttpResult(System.Net.HttpStatusCode.Forbidden, "Access denied.");

            if (bool.Parse(allow))
            {
                output = _cache.Get<byte[]>(key);
                if (output == null)
                {
                    // GetThumbnail may return null, a string or a Func<Stream>; any other type
                    // leaves output null.
                    var thumbnail = _dashboards.GetThumbnail(null, request.Guid, request.Size);
                    if (thumbnail == null || thumbnail is string)
                    {
                        // Viewer requests get an empty PNG body with status 404, and other
                        // requests get a ThumbnailResponse with error code 3001. Either result is
                        // cached under the error key, so repeat calls return it early.
                        if (request.Viewer)
                        {
                            var result = new HttpResult(new byte[] { }, "image/png", System.Net.HttpStatusCode.NotFound);
                            _cache.Set<HttpResult>(error, result, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
                            return result;
                        }

                        var fail = new ThumbnailResponse() { 
                            Error = new Error() { 
                                Code = ErrorCodes.ThumbnailNotFound, 
                                Message = "Thumbnail not found."
                            }
                        };

                        _cache.Set<ThumbnailResponse>(error, fail, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
                        return fail;
                    }
                    else if (thumbnail is Func<Stream>)
                    {
                        // The stream factory is invoked once and read fully into bytes before the
                        // bytes are cached.
                        using (var stream = (thumbnail as Func<Stream>)())
                        {
                            output = stream.ToBytes();
                        }
                        _cache.Set<byte[]>(key, output, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));

                        // The dashboard urn holds every thumbnail key cached for that dashboard.
                        v3.Services.CacheAwareService.CacheRelateToDashboard(request.Guid, key, _cache);
                    }
                }
            }

            return new HttpResult(output, "image/png");
        }
    }

}
