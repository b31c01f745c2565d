/*
 * Serves a user's avatar image as PNG in small or large size, defaulting to small. It follows the
 * same cache layout as asset items: a per-caller error entry, a per-caller access flag, and a
 * shared byte entry keyed by user and size. Cached bytes are read only when the caller's flag is
 * set. A null load becomes 404 and a string load becomes 403, and both are cached per caller.
 */
using System;
using Velrania.Server.WebApi.Auth;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;

namespace Velrania.Server.WebApi.v2.Services
{
	[TokenRequestFilter]
	public class AvatarService : Service
	{
		readonly IUserService _users;
		readonly ICacheClient _cache;

		public AvatarService(IUserService users, ICacheClient cache)
		{
			_users = users;
			_cache = cache;
		}

		public object Get(Velrania.Shared.Models.Dto.v2.AvatarRequest request)
		{
			var uid = Request.Items["uid"].ToString();
			// The "user/" prefix is always added, so UserId must be the bare id: "42" becomes
			// "user/42", while "user/42" would become "user/user/42".
			var userId = "user/" + request.UserId;
			// Only "sm" and "lg" load images; any other size returns no bytes.
			string size = request.Size ?? "sm";

			var urnerror404 = ServiceStack.Common.UrnId.CreateWithParts("avatar-error", uid, userId, size);
			var urnuseraccess = ServiceStack.Common.UrnId.CreateWithParts("avatar-user", uid, userId, size);
			var urnavatar = ServiceStack.Common.UrnId.CreateWithParts("avatar", userId, size);

			byte[] avatar = null;

			var test404 = _cache.Get<object>(urnerror404);

			if (test404 != null) { return test404; }

			var bcanaccess = _cache.Get<bool>(urnuseraccess);

			if (bcanaccess)
			{
				avatar = _cache.Get<byte[]>(urnavatar);
			}

			if (avatar == null)
			{
				var userdto = _users.Load(uid, userId);

				object httpResult = null;

				if (userdto == null)
				{
                    httpResult = new HttpError(404, default(string));
				}

				if (userdto is string)
				{
                    httpResult = new HttpError(403, default(string));
				}

                if (httpResult != null)
                {
                    // Add does not overwrite an existing entry, and errors live a fixed 60 seconds
                    // instead of CacheTimeout.
                    _cache.Add(urnerror404, httpResult, TimeSpan.FromSeconds(60));

                    return httpResult;
                }

				if (userdto is UserDto)
				{
					// The access flag is set as soon as the user loads, even when that user has no
					// avatar of the requested size.
					_cache.Set(urnuseraccess, true, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));

					if (size == "lg")
					{
						if ((userdto as UserDto).LargeAvatar != null)
						{
							// LargeAvatar is a stream factory; it is called once and read fully
							// into bytes.
							avatar = (userdto as UserDto).LargeAvatar().ToBytes();
							_cache.Set(urnavatar, avatar, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
						}
					}

					if (size == "sm")
					{
						if ((userdto as UserDto).SmallAvatar != null)
						{
							// The small avatar is read the same way and cached under the same
							// size-specific URN.
							avatar = (userdto as UserDto).SmallAvatar().ToBytes();
							_cache.Set(urnavatar, avatar, TimeSpan.FromSeconds(ApiApplication.CacheTimeout));
						}
					}
				}
			}

			// A missing avatar falls through with null bytes and is still sent with the image/png
			// content type.
			return new HttpResult(avatar, "image/png");
		}
	}
}
