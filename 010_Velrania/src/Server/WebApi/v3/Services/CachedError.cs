/*
 * An error kept in the cache by CacheAwareService: either a whole response body to send again, or
 * the status code, description and content type of an HTTP error to rebuild.
 */
using System;

namespace Velrania.Server.WebApi.v3.Services
{
    [Serializable]
    public class CachedError
    {
        public object Response { get; set; }

        public int StatusCode { get; set; }

        public string StatusDescription { get; set; }

        public string ContentType { get; set; }
    }
}
