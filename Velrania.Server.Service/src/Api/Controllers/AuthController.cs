/*
 * Checks credentials sent as a JSON key/value pair against an authentication provider picked by
 * AuthenticationUtil.ResolveProvider. Validate passes the key and, as a SecureString, the value.
 * Validatesid resolves without a key and passes the value as the third argument. Either way the
 * provider's boolean comes back as a 200 JSON body, and only exceptions yield 500.
 */
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using NLog;
using Raven.Client;
using Raven.Imports.Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace Velrania.Server.Service.Api.Controllers
{
    public class AuthController : ApiController
    {
        private readonly IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> _providers;
        private readonly IDocumentStore _store;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public AuthController(IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> providers, IDocumentStore store)
        {
            _providers = providers;
            _store = store;
        }

        [HttpPost]
        [ActionName("validate")]
        public HttpResponseMessage Validate()
        {
            try
            {
                var credentials = Request.Content.ReadAsAsync<KeyValuePair<string, string>>().Result;
                // The provider takes the key by ref; this local copy is what it receives, and any
                // change it makes is not read afterwards.
                var k = string.Copy(credentials.Key);

                // ResolveProvider is given the key, so the choice of provider can depend on it.
                var provider = AuthenticationUtil.ResolveProvider(_providers, _store, k).Value;

                return Authenticate(() => provider.Authenticate(ref k, credentials.Value.ToSecureString(), null, null));
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        [HttpPost]
        [ActionName("validatesid")]
        public HttpResponseMessage ValidateSid()
        {
            try
            {
                var credentials = Request.Content.ReadAsAsync<KeyValuePair<string, string>>().Result;              
                var k = string.Copy(credentials.Key);

                // Resolves with a null key, unlike Validate.
                var provider = AuthenticationUtil.ResolveProvider(_providers, _store, null).Value;

                return Authenticate(() => provider.Authenticate(ref k, null, credentials.Value, null));
            }
            catch (Exception e)
            {
                var msg = _logger.ExceptionAsError(e);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = msg };
            }
        }

        private HttpResponseMessage Authenticate(Func<bool> authenticator)
        {
            // A false result is still sent with status 200; callers must read the body.
            var result = authenticator();

            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonConvert.SerializeObject(result), Encoding.UTF8)
            };
        }
    }
}
