/*
 * Returns a user's picture as PNG bytes in a small or large size. The picture bytes are cached
 * once per user and size and shared by every caller. Errors and the view-permission verdict are
 * cached per caller, so the authorization service is asked before any shared bytes are handed out.
 */
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;
using Velrania.Server.Core;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models.Dto.v3;

namespace Velrania.Server.WebApi.v3.Services
{
    [TokenRequestFilter]
    public class AvatarService : CacheAwareService
    {
        #region Constructors

        public AvatarService(IUserService users, IAuthorizationService auth, ICacheClient cache) : base(cache)
        {
            _users = users;
            _auth = auth;
        }

        #endregion

        #region Fields

        private readonly IUserService _users;
        private readonly IAuthorizationService _auth;

        #endregion

        #region Base Methods

        public object Get(AvatarRequest request)
        {
            // The target id gets the "user/" prefix through EnsureStartsWith, and a missing size
            // defaults to "sm". Both values feed the three cache keys below.
            var userid = request.UserId.EnsureStartsWith("user/");
            var size = request.Size ?? "sm";

            CacheErrorKey = UrnId.CreateWithParts("avatar-error", UserId, userid, size, "v3");
            CacheAccessKey = UrnId.CreateWithParts("avatar-user", UserId, userid, size, "v3");
            CacheKey = UrnId.CreateWithParts("avatar", userid, size, "v3");

            // Permission means the User View operation on the target user, checked for the caller.
            if (RequiredArgsMissing(() => request.UserId) || HasCachedError() || CannotAccess(() => _auth.IsAllowed(UserId, User.Operation.AccessUser, userid)))
            {
                return Error;
            }

            if (this.CacheHit<byte[]>())
            {
                return new HttpResult(Cached, "image/png");
            }

            var data = _users.Load(UserId, userid);

            if (data is UserDto)
            {
                // Only "lg" and "sm" are served. A user without a large picture who is asked for
                // "lg" is not given the small one, and any other size, such as "md", ends in the
                // 404 below.
                if (size == "lg")
                {
                    var lg = (data as UserDto).LargeAvatar;

                    if (lg != null)
                    {
                        // The avatar is a stream factory. The stream is opened, read fully and
                        // disposed, and its bytes are cached for later callers.
                        using (var x = lg.Invoke())
                        {
                            var bytes = x.ToBytes();

                            CacheSet<byte[]>(bytes);

                            return new HttpResult(bytes, "image/png");
                        }
                    }
                }

                if (size == "sm")
                {
                    var sm = (data as UserDto).SmallAvatar;

                    if (sm != null)
                    {
                        using (var x = sm.Invoke())
                        {
                            var bytes = x.ToBytes();

                            CacheSet<byte[]>(bytes);

                            return new HttpResult(bytes, "image/png");
                        }
                    }
                }
                // This is reached when the user exists but has no picture for the requested size.
                return CreateCachedError(404, "Not found");
            }

            // A result that is not a user is a server error. A string becomes the message, a null
            // gives an empty message, and any other object gives a null message.
            return CreateCachedError(500, (data ?? "") as string);
        }

        #endregion
    }
}
