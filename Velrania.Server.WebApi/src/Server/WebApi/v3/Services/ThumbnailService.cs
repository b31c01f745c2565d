/*
 * Serves dashboard thumbnails as PNG through the CacheAwareService base, which caches images,
 * access results and errors. Get first sets the cache keys, then rejects bad input, cached errors
 * or denied access, and only then reads or fills the image cache.
 */
using System;

using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models.Dto;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v3;

using ServiceStack.Common;
using ServiceStack.Common.Web;
using ServiceStack.Logging;
using ServiceStack.ServiceHost;
using ServiceStack.CacheAccess;

namespace Velrania.Server.WebApi.v3.Services
{
    [TokenRequestFilter]
    public class ThumbnailService : CacheAwareService
    {
        private readonly IDashboardService _dashboards;

        public ThumbnailService(IDashboardService dashboards, IAuthorizationService auth, ICacheClient cache)
            : base(cache)
        {
            _dashboards = dashboards;
        }

        public object Get(ThumbnailRequest request)
        {
            // The image key leaves out the user, so one cached image serves all users; the error
            // key holds user and size, the access key only the user.
            CacheErrorKey = UrnId.CreateWithParts("thumbnail-error", request.Guid, request.Size, UserId, "v3");
            CacheAccessKey = UrnId.CreateWithParts("thumbnail-access", request.Guid, UserId, "v3");
            CacheKey = UrnId.CreateWithParts("thumbnail", request.Guid, request.Size, "v3");

            object result;
            byte[] thumbData;

            // The checks stop at the first failure, and access is checked before the image cache
            // is read, so a cached image never skips the access check.
            if (RequiredArgsMissing(() => request.Guid, () => request.Size)
                || HasCachedError()
                || CannotAccess(() => _dashboards.CheckAccess(UserId, request.Guid)))
            {
                return Error;
            }

            if (CacheHit<byte[]>())
            {
                return new HttpResult(Cached, "image/png");
            }

            result = _dashboards.GetThumbnail(null, request.Guid, request.Size);
            // A stream factory means an image exists; it is read once into bytes, which are
            // cached, tied to the dashboard and returned.
            if (result is Func<System.IO.Stream>)
            {
                using (var thumbStream = (result as Func<System.IO.Stream>)())
                {
                    thumbData = thumbStream.ToBytes();
                }
                CacheSet<byte[]>(thumbData);
                CacheRelateToDashboard(request.Guid);

                return new HttpResult(thumbData, "image/png");
            }

            // original dashboard file doesn't exist in filesystem and no placeholder - 404
            return request.Viewer
                ? CreateCachedError(404, "Not found", "image/png")
                : CreateCachedError(new Velrania.Shared.Models.Dto.v3.Error
                {
                    Code = ErrorCodes.ThumbnailNotFound,
                    Message = "Thumbnail not found"
                });
        }
    }
}
