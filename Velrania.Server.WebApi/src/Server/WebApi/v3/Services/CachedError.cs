/*
 * An error kept in the cache by CacheAwareService: either a whole response body to send again, or
 * the status code, description and content type of an HTTP error to rebuild.
 */
using System;
using ServiceStack.Common.Web;

namespace Velrania.Server.WebApi.v3.Services
{
    [Serializable]
    public class CachedError
    {
        public object Response { get; set; }

        public int StatusCode { get; set; }

        public string StatusDescription { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// The answer to a request that meets this error: the response body as is, or the HTTP
        /// error rebuilt from the status code, description and content type.
        /// </summary>
        public object Answer()
        {
            if (Response != null)
                return Response;
            var error = new HttpError(StatusCode, StatusDescription);
            if (ContentType != null)
                error.ContentType = ContentType;
            return error;
        }
    }
}
