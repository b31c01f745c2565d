/*
 * Serves the ADFS federation metadata XML for the host the request came in on, and caches both the
 * document and a not-found error. Get sets the cache keys first, because HasCachedError, CacheHit
 * and CacheSet in the CacheAwareService base read them. A cached error is checked before a cached
 * document, so it wins. On a miss it picks the provider whose metadata says ADFS, builds the base
 * address of the current request and asks that provider for the metadata. Any exception, or having
 * no ADFS provider, leads to a cached 404.
 */
using System;
using System.Linq;
using Velrania.Server.Core;
using Velrania.Server.Core.Interfaces;
using Velrania.Shared.Models.Dto.v3;
using ServiceStack.CacheAccess;
using ServiceStack.Common.Web;
using ServiceStack.Common;
using System.Collections.Generic;
using System.Web;
using Velrania.Server.Core.Providers;

namespace Velrania.Server.WebApi.v3.Services
{
	public class FederatedMetadataService : CacheAwareService
	{
		private readonly IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> _providers;

		public FederatedMetadataService(IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> providers, ICacheClient cache) : base(cache)
		{
			_providers = providers;
		}

		public object Get(FederatedMetadataRequest request)
		{
            // The document key includes the scheme, host and port of the request, so each host gets
            // its own cached document.
            CacheKey = UrnId.CreateWithParts("federationmetadata", HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority));
            CacheErrorKey = UrnId.CreateWithParts("federationmetadata-error");

            if (HasCachedError())
            {
                return Error;
            }

            if (CacheHit<string>())
            {
                return new HttpResult(Cached, "application/xml");
            }

            try
            {
                var provider = _providers.FirstOrDefault(x => x.Metadata.Provider == AuthenticationProvider.ADFS);

                if (provider != null)
                {
                    var adfs = provider.Value as AdfsAuthenticationProvider;
                    var requestingDomain = new Uri(string.Format("{0}://{1}{2}", HttpContext.Current.Request.Url.Scheme,
                                                                 HttpContext.Current.Request.Url.Host,
                                                                 HttpContext.Current.Request.Url.IsDefaultPort
                                                                     ? ""
                                                                     : ":" + HttpContext.Current.Request.Url.Port));
                    var metadata = adfs.GenerateMetadata(requestingDomain);

                    CacheSet(metadata);

                    return new HttpResult(metadata, "application/xml");
                }
            }
            catch { }

            return CreateCachedError(404, "Not found");
		}
	}
}
