/*
 * Client side of the core service API: GetRestClient points a RestSharp client at the instance's
 * API address and signs every request with the "des" scheme that the service's
 * AuthenticationHandler checks: "Authorization: des <signature>:<nonce>:<timestamp>", where the
 * signature is the HMAC-SHA256 (Base64) of the method, the lower-case request URI, the Unix
 * timestamp in seconds, the nonce and the SHA-256 (Base64) of the body (empty without a body),
 * keyed with the UTF-8 bytes of the instance id.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RestSharp;
using RestSharp.Authenticators;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.Util
{
    public static class ApiUtil
    {
        private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The instance key signs every request, admin routes included, so requiresAdmin asks for
        /// nothing more. When the API address cannot be read, throwError rethrows the error;
        /// otherwise the result is null.
        /// </summary>
        public static IRestClient GetRestClient(IInstanceService instance, bool requiresAdmin = false, bool throwError = false)
        {
            Uri uri;
            try
            {
                uri = instance.GetApiUri();
            }
            catch
            {
                if (throwError) throw;
                return null;
            }

            return new RestClient(uri.ToString())
            {
                Authenticator = new SignatureAuthenticator(Encoding.UTF8.GetBytes(SettingsUtil.INSTANCE_ID ?? string.Empty))
            };
        }

        public static string GetTimestamp()
        {
            return ((ulong)(DateTime.UtcNow - _epoch).TotalSeconds).ToString(CultureInfo.InvariantCulture);
        }

        public static string GetBodyHash(byte[] body)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(body));
            }
        }

        public static string CreateSignature(string method, string uri, string timestamp, string nonce, string bodyhash)
        {
            return string.Join("\n", method, uri, timestamp, nonce, bodyhash);
        }

        public static string HashSignature(string signature, byte[] key)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signature)));
            }
        }

        /// <summary>
        /// The Authorization parameter for one request: signature, nonce and timestamp.
        /// </summary>
        public static string CreateAuthorizationParameter(string method, Uri uri, byte[] body, byte[] key)
        {
            var timestamp = GetTimestamp();
            var nonce = Guid.NewGuid().ToString("N");
            var bodyhash = body != null && body.Length > 0 ? GetBodyHash(body) : string.Empty;
            var signature = CreateSignature(method, uri.ToString().ToLowerInvariant(), timestamp, nonce, bodyhash);

            return string.Format("{0}:{1}:{2}", HashSignature(signature, key), nonce, timestamp);
        }

        private class SignatureAuthenticator : IAuthenticator
        {
            private readonly byte[] _key;

            public SignatureAuthenticator(byte[] key)
            {
                _key = key;
            }

            public void Authenticate(IRestClient client, IRestRequest request)
            {
                var body = request.Parameters.FirstOrDefault(x => x.Type == ParameterType.RequestBody);
                // A POST without a body goes with an empty one, so that it carries Content-Length: 0.
                if (body == null && request.Method == Method.POST) request.AddParameter("application/octet-stream", new byte[0], ParameterType.RequestBody);
                var bytes = body == null || body.Value == null ? null
                    : body.Value as byte[] ?? Encoding.UTF8.GetBytes(body.Value.ToString());

                request.AddHeader("Authorization", Const.API_AUTH_SCHEME + " " +
                    CreateAuthorizationParameter(request.Method.ToString(), client.BuildUri(request), bytes, _key));
            }
        }
    }
}
