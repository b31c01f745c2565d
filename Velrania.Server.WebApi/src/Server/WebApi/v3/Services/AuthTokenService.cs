/*
 * Issues sign-in tokens. Each request is counted, and the authentication provider is chosen from
 * the username. Credentials are then gathered according to that provider: a SAML document, the
 * incoming HTTP request itself, or a username and password taken from a header or the request
 * body. A successful check yields a token from the token service together with the manifest
 * address, and every failure comes back as an ErrorResponse with a specific code. The two counter
 * classes at the end declare the counters that Get increments by name.
 */
using Raven.Client;
using ServiceStack.Common.Web;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using Velrania.Server.Core;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.WebApi.Extensions;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v3;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Web;
using System.Xml;

namespace Velrania.Server.WebApi.v3.Services
{
    public class AuthTokenService : Service
    {
        #region Constructors

        public AuthTokenService(IAuthenticationTokenService tokens, IDocumentStore store, IPerformanceCounterService perf, IEnumerable<System.Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> providers)
        {
            _tokens = tokens;
            _store = store;
            _perf = perf;
            _providers = providers;
        }

        #endregion

        #region Fields

        private readonly IAuthenticationTokenService _tokens;
        private readonly IDocumentStore _store;
        private readonly IPerformanceCounterService _perf;
        private readonly IEnumerable<System.Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> _providers;

        #endregion

        #region Base Methods

        /// <summary>
        /// POST and GET behave identically, so credentials can be sent either way.
        /// </summary>
        public object Post(AuthTokenRequest request)
        {
            return Get(request);
        }

        public object Get(AuthTokenRequest request)
        {
            // Both counters are incremented for every request before any check, so failed attempts
            // are counted too.
            _perf.Get("AuthTokenRequests").Increment();
            _perf.Get("AuthTokenRequestsPerSecond").Increment();
            // Token replies are marked so that clients and proxies neither store nor reuse them.
            Response.AddHeader("Cache-Control", "no-store,must-revalidate,no-cache,max-age=0");

            var username = default(string);
            var password = default(SecureString);
            var saml = default(XmlDocument);
            // The provider is chosen from the supplied username together with the registered
            // providers and the document store. A null result means no provider applies.
            var provider = AuthenticationUtil.ResolveProvider(_providers, _store, request.Username);

            if (provider == null)
            {
                return new ErrorResponse
                {
                    Error = new Error
                    {
                        Code = ErrorCodes.AuthenticationProviderNotSupported,
                        Message = "Required authentication provider is not supported in this api"
                    }
                };
            }

            // For SAML only the document is prepared here. Username and password stay null, and
            // the document reaches the shared Authenticate call below.
            if (provider.Metadata.Provider == AuthenticationProvider.ADFS)
            {
                try
                {
                    saml = new XmlDocument();
                    // Clearing XmlResolver keeps LoadXml from fetching DTDs or external entities
                    // that the document refers to.
                    saml.XmlResolver = null;
                    saml.LoadXml(request.Saml);
                }
                catch
                {
                    // Any parse failure, including a null Saml string, is reported as SamlInvalid.
                    return new ErrorResponse
                    {
                        Error = new Error
                        {
                            Code = ErrorCodes.AuthenticationFailedCannotParseSaml,
                            Message = "Saml invalid"
                        }
                    };
                }
            }
            else if (provider.Metadata.Provider == AuthenticationProvider.External)
            {
                // The intrinsic provider authenticates from the raw request and returns its own
                // token. It fills u with the user it recognised.
                var u = default(string);
                var type = Request.OriginalRequest.GetType();
                var authorized = false;

                try
                {
                    // Only self-hosted listener requests and ASP.NET requests are handled. Any
                    // other host leaves authorized false and falls through to the error below.
                    if (type == typeof(HttpListenerRequest))
                    {
                        authorized = provider.Value.AuthenticateHttpRequest(ref u, Request.OriginalRequest as HttpListenerRequest);
                    }
                    else if (type == typeof(HttpRequest))
                    {
                        authorized = provider.Value.AuthenticateHttpRequest(ref u, new HttpRequestWrapper(Request.OriginalRequest as HttpRequest));
                    }

                    if (authorized)
                    {
                        var result = _tokens.Generate(u);
                        return RequestContext.ToOptimizedResult(new AuthTokenResponse
                        {
                            Token = result,
                            ManifestLocation = string.Format("{0}/manifest", Request.GetRouteRoot())
                        });
                    }
                }
                catch { }

                // This error is reached on refusal, on an unsupported host or on any exception
                // from the provider. All three cases are reported the same way, without a message.
                return new ErrorResponse
                {
                    Error = new Error
                    {
                        Code = ErrorCodes.AuthenticationFailedCredentialsInvalid
                    }
                };
            }
            else
            {
                // Credentials are taken from the first source present: an HTTP Basic header, then
                // the des-username and des-password headers, then Username and Password on the
                // request. The header pair and the request fields count only when both halves are
                // present.
                var basic = Request.GetBasicAuthUserAndPassword();

                if (basic != null)
                {
                    username = basic.Value.Key;
                    password = basic.Value.Value.ToSecureString();
                }
                else if (Request.Headers["des-username"] != null && Request.Headers["des-password"] != null)
                {
                    username = Request.Headers["des-username"];
                    password = Request.Headers["des-password"].ToSecureString();
                }
                else if (request.Username != null && request.Password != null)
                {
                    username = request.Username;
                    password = request.Password.ToSecureString();
                }
                else
                {
                    return new ErrorResponse
                    {
                        Error = new Error
                        {
                            Code = ErrorCodes.AuthenticationFailedCredentialsNotSupplied,
                            Message = "Credentials not supplied"
                        }
                    };
                }
            }

            // The provider may rewrite username through ref. The token is generated for the value
            // the provider leaves, which need not be the one that was sent.
            if (provider.Value.Authenticate(ref username, password, null, saml))
            {
                var token = _tokens.Generate(username);
                return RequestContext.ToOptimizedResult(new AuthTokenResponse
                {
                    Token = token,
                    ManifestLocation = string.Format("{0}/manifest", Request.GetRouteRoot())
                });
            }
            else
            {
                return new ErrorResponse
                {
                    Error = new Error
                    {
                        Code = ErrorCodes.AuthenticationFailedCredentialsInvalid,
                        Message = "Invalid username or password"
                    }
                };
            }
        }

        #endregion
    }

    /// <summary>
    /// Declares the AuthTokenRequests counter as a plain running total of token requests.
    /// </summary>
    [PerformanceCounter("AuthTokenRequests", "Authentication token requests", 
        "The number of authentication tokens requested.", "Velrania Web Api", null, System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
    public class AuthTokenRequestsCounter
    {
    }

    /// <summary>
    /// Declares the per-second counter. Its RateOfCountsPerSecond32 type turns the increments made
    /// in Get into a rate between samples.
    /// </summary>
    [PerformanceCounter("AuthTokenRequestsPerSecond", "Authentication token requests/sec",
        "The number of authentication tokens requested per second.", "Velrania Web Api", null, System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
    public class AuthTokenRequestsPerSecondPerformanceCounter
    {
    }
}
