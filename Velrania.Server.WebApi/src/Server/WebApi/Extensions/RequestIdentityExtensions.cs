/*
 * Reads who is calling and from what kind of device. The execution identity is the user id that
 * the token filter stored in the request's Items under "uid" (null when no filter ran). The device
 * type comes from the "device" query or form value: a value naming one of the given devices,
 * whatever its case, is returned as that name, and any other value is returned as sent.
 */
using System;
using System.Linq;
using ServiceStack.ServiceHost;

namespace Velrania.Server.WebApi.Extensions
{
	public static class RequestIdentityExtensions
	{
		public static string GetExecutionIdentity(this IHttpRequest req)
		{
			object uid;
			return req.Items.TryGetValue("uid", out uid) ? uid as string : null;
		}

		public static string GetDeviceType(this IHttpRequest req, params string[] devices)
		{
			var device = req.QueryString["device"] ?? req.FormData["device"];
			if (device == null)
			{
				return null;
			}

			return devices.FirstOrDefault(x => string.Equals(x, device, StringComparison.OrdinalIgnoreCase)) ?? device;
		}
	}
}
