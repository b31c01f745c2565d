/*
 * Exchanges user credentials for a sign-in token. The authentication provider is picked from the
 * configured providers using the document store and the requested username. Credentials are then
 * taken from HTTP Basic auth, a pair of custom headers, or the request's own Username and Password
 * fields, in that order. On success the token service issues a token for the username the provider
 * hands back, and the client is pointed at the manifest URL. Unlike the other services, this class
 * has no TokenRequestFilter.
 */
using System;
using System.Web;
using System.Collections.Generic;
using Velrania.Server.Core;
using Velrania.Server.Core.Util;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Extensions;
using Velrania.Server.WebApi.Extensions;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v2;
using Raven.Client;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceHost;

namespace Velrania.Server.WebApi.v2.Services
{
	public class AuthTokenService : Service
	{
		readonly IAuthenticationTokenService _tokens;
		readonly IDocumentStore _store;
		readonly IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> _providers;

		public AuthTokenService(IAuthenticationTokenService tokens, IDocumentStore store, IEnumerable<Lazy<IAuthenticationProvider, IAuthenticationProviderMetadata>> providers)
		{
			_tokens = tokens;
			_store = store;
			_providers = providers;
		}

		public object Get(Velrania.Shared.Models.Dto.v2.AuthTokenRequest request)
		{
			// The response may hold a fresh token, so caching is disabled on every path, including
			// errors.
			Response.AddHeader("Cache-Control", "no-store,must-revalidate,no-cache,max-age=0");

			string username = null;
			System.Security.SecureString password = null;

			// The provider is resolved before any credentials are read, from request.Username even
			// when the credentials later come from Basic auth or headers.
			var provider = AuthenticationUtil.ResolveProvider(_providers, _store, request.Username);

			if (provider == null)
			{
				return new AuthTokenResponse() { Error = new Error() { Code = ErrorCodes.AuthenticationProviderNotSupported, Message = "Required authentication provider is not supported in this api" } };
			}
			
			// Basic auth wins over the custom headers, which win over the request fields; only a
			// complete username and password pair is used from each source.
			var basicCredentials = ServiceStack.ServiceHost.HttpRequestAuthentication.GetBasicAuthUserAndPassword(base.Request);

			if (basicCredentials != null)
			{
				username = basicCredentials.Value.Key;
				// Passwords are converted to SecureString before they reach the provider.
				password = basicCredentials.Value.Value.ToSecureString();
			}
			else if ((base.Request.Headers["des-username"] != null) && (base.Request.Headers["des-password"] != null))
			{
				username = base.Request.Headers["des-username"];
				password = base.Request.Headers["des-password"].ToSecureString();
			}
			else if ((request.Username != null) && (request.Password != null))
			{
				username = request.Username;
				password = request.Password.ToSecureString();
			}
			else
			{
				// With no complete pair from any source, the request fails with code 2000 before
				// the provider is called.
				return new AuthTokenResponse() { Error = new Error() { Code = ErrorCodes.AuthenticationFailedCredentialsNotSupplied, Message = "Credentials not supplied" } };
			}

			// Authenticate takes username by ref and may change it; the token is generated for
			// whatever value it leaves there.
			if (provider.Value.Authenticate(ref username, password))
			{
				string token = _tokens.Generate(username);

				// ManifestLocation is the route root plus "/manifest", telling the client where to
				// go next.
				return new AuthTokenResponse()
				{
					Token = token,
					ManifestLocation = String.Format("{0}/manifest", Request.GetRouteRoot())
				};
			}

			// Any failed Authenticate call returns code 2001 with the same message.
			return new AuthTokenResponse() { Error = new Error() { Code = ErrorCodes.AuthenticationFailedCredentialsInvalid, Message = "Invalid username or password" } };
		}
	}
}
