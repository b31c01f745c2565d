/*
 * Checks each request passing through this message handler for an Authorization header with scheme
 * "des" whose parameter holds signature, nonce and timestamp separated by colons. When any check
 * fails it answers 401 with a "des" WWW-Authenticate challenge. IsReplayRequest rejects reused
 * nonces and timestamps too far from the server clock, and records accepted nonces in the
 * process-wide MemoryCache. The signature is then rebuilt from the method, the lowercased URI,
 * timestamp, nonce and body hash, hashed with the shared key and compared; only a match reaches
 * the inner handler.
 */
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Util;
using NLog;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;

namespace Velrania.Server.Service.Api
{
    public class AuthenticationHandler : DelegatingHandler
    {
        private readonly byte[] _key;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The window applies in both directions: a request timestamp may be at most 300 ahead of
        /// or behind the server timestamp.
        /// </summary>
        private readonly long _maxage = 300; // maximum age in seconds

        public AuthenticationHandler(byte[] key)
        {
            _key = key;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Headers.Authorization == null)
            {
                _logger.Trace("Request does not contain authorization header");
                return CreateUnauthorizedResponse(request).Task;
            }
            if (!"des".Equals(request.Headers.Authorization.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Trace(string.Format("Request authorization scheme does not match expected scheme; expected scheme {0}; request scheme: {1}", "des", request.Headers.Authorization.Scheme));
                return CreateUnauthorizedResponse(request).Task;
            }
            string parameter = request.Headers.Authorization.Parameter;
            var parts = parameter.SplitOnColon();
            string nonce, req_sign, timestamp;
            var method = request.Method.Method;
            // The client must sign the full request URI in lowercase, query string included, or
            // the hashes will differ.
            var uri = request.RequestUri.ToString().ToLowerInvariant();

            if (parts.Length == 3)
            {
                req_sign = parts[0];
                nonce = parts[1];
                timestamp = parts[2];
            }
            else
            {
                _logger.Trace(string.Format("Request authorization was not formatted correctly; expected 3 parts, received {0}; auth parameter: {1}", parts.Length, parameter));
                return CreateUnauthorizedResponse(request).Task;
            }

            ulong req_timestamp;
            // A timestamp that is not an unsigned integer, such as a negative or empty one, fails
            // here, before IsReplayRequest parses it again.
            if (!UInt64.TryParse(timestamp, out req_timestamp))
            {
                _logger.Trace(string.Format("Request authorization contains invalid timestamp: {0}", timestamp));
                return CreateUnauthorizedResponse(request).Task;
            }

            if (IsReplayRequest(nonce, timestamp))
            {
                _logger.Trace("Replay request detected!");
                return CreateUnauthorizedResponse(request).Task;
            }
            else
            {
                // With no body the body part of the signature stays empty; otherwise it is the
                // value ApiUtil.GetBodyHash gives for the raw bytes.
                var body = string.Empty;
                var raw = request.Content.ReadAsByteArrayAsync().Result;
                if(raw != null && raw.Length > 0)
                {
                    body = ApiUtil.GetBodyHash(raw);
                }
                var signature = ApiUtil.CreateSignature(method, uri, timestamp, nonce, body);
                var hash = ApiUtil.HashSignature(signature, _key);

                // Ordinal comparison, so the letter case of the signature must match exactly.
                if (!hash.Equals(req_sign, StringComparison.Ordinal))
                {
                    _logger.Trace(string.Format("Request hash signature does not match; received signature: {0}", req_sign));
                    return CreateUnauthorizedResponse(request).Task;
                }
            }

            return base.SendAsync(request, cancellationToken);
        }

        private TaskCompletionSource<HttpResponseMessage> CreateUnauthorizedResponse(HttpRequestMessage request)
        {
            _logger.Trace("Sending unauthorized response");
            var response = new TaskCompletionSource<HttpResponseMessage>();
            var responseMessage = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.Unauthorized,
                RequestMessage = request
            };

            responseMessage.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("des"));
           
            response.SetResult(responseMessage);
            return response;
        }

        private bool IsReplayRequest(string nonce, string timestamp)
        {
            if (MemoryCache.Default.Contains(nonce))
            {
                _logger.Trace(string.Format("Memory cache already contains request nonce; nonce: {0}", nonce));
                return true;
            }

            var srv_timestamp = ApiUtil.GetTimestamp();
            var srv = UInt64.Parse(srv_timestamp);
            var req = UInt64.Parse(timestamp);

            // Unsigned subtraction wraps when the request is ahead, and the cast back to long
            // gives a negative age: server 1000 and request 1010 give 2^64-10, read as -10.
            long age = (long)(srv - req);
            if (age > _maxage || age < -_maxage)
            {
                _logger.Trace(string.Format("Request age exceeded maximum age; maximum age: {0}; request age: {1}", _maxage, age));
                return true;
            }

            // A nonce is kept for 300 plus however far ahead the request was (age -10 keeps it 310
            // seconds), so it stays cached until its timestamp leaves the window and a replay
            // would fail the age check anyway.
            MemoryCache.Default.Add(nonce, timestamp, DateTimeOffset.UtcNow.AddSeconds(_maxage - Math.Min(age, 0)));
            return false;
        }
    }
}
