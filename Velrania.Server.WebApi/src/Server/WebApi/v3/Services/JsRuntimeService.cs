/*
 * Returns the mobile script runtime zip stored as a RavenDB attachment, but only when the
 * requested version matches the Version in the attachment metadata. The cache and error keys
 * include the version, so each requested version is cached on its own. A missing Version argument
 * or a cached error returns the stored Error.
 */
using System;
using System.Globalization;
using System.IO;
using Velrania.Shared.Models.Dto.v3;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Json.Linq;
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using ServiceStack.Common.Web;

namespace Velrania.Server.WebApi.v3.Services
{
	public class JsRuntimeService : CacheAwareService
	{
		private readonly IDocumentStore _store;

		public JsRuntimeService(ICacheClient cache, IDocumentStore store) : base(cache)
		{
			_store = store;
		}

		public object Get(JsRuntimeRequest request)
		{
            CacheKey = UrnId.CreateWithParts("jsruntime", request.Version, "v3");
			CacheErrorKey = UrnId.CreateWithParts("jsruntime-error", request.Version, "v3");

			if (RequiredArgsMissing(() => request.Version) || HasCachedError())
			{
				return Error;
			}

			// Cache-Control max-age 31536000 seconds is 365 days. Expires is formatted with the
			// invariant culture so the day and month names stay English whatever the server
			// culture.
			if (CacheHit<byte[]>())
				return new HttpResult(Cached, "application/zip")
				{
					Headers =
					{
						{ "Cache-Control", "public,max-age=31536000" },
						{ "Expires", DateTime.UtcNow.AddYears(1).ToString("ddd, d MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " GMT" },
					}
				};

			// If the stored attachment has a different Version, this request gets a cached 404
			// under the requested version and not the stored bytes.
			var attachment = _store.DatabaseCommands.GetAttachment("jsruntime:mobile:mobile.zip");
			if (attachment != null && attachment.Metadata["Version"].Value<string>() == request.Version)
			{
				using (Stream stream = attachment.Data())
				{
					byte[] bytes = stream.ToBytes();

					CacheSet(bytes);

					return new HttpResult(bytes, "application/zip")
					{
						Headers =
						{
							{ "Cache-Control", "public,max-age=31536000" },
							{ "Expires", DateTime.UtcNow.AddYears(1).ToString("ddd, d MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " GMT" },
						}
					};
				}
			}

			return CreateCachedError(404, "Not found");
		}
	}
}
