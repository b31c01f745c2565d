// Stand-in for Windows Identity Foundation 3.5 (Microsoft.IdentityModel.Web): the WS-Federation module recognises a
// sign-in response but reads no token from it, so no federated session is ever made.
using System;
using System.IdentityModel.Tokens;
using System.Web;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Selectors;

namespace Microsoft.IdentityModel.Web
{
	public static class FederatedAuthentication
	{
		static readonly ServiceConfiguration serviceConfiguration = new ServiceConfiguration();

		public static ServiceConfiguration ServiceConfiguration
		{
			get { return serviceConfiguration; }
		}
	}

	public class WSFederationAuthenticationModule
	{
		public ServiceConfiguration ServiceConfiguration { get; set; }

		/// <summary>A WS-Federation sign-in response: a POST with wa=wsignin1.0 and a wresult.</summary>
		public bool IsSignInResponse(HttpRequest request)
		{
			return request.HttpMethod == "POST" && request.Form["wa"] == "wsignin1.0"
				&& !string.IsNullOrEmpty(request.Form["wresult"]);
		}

		public SecurityToken GetSecurityToken(HttpRequest request)
		{
			throw NoTokenService.Refuse();
		}

		/// <summary>No federated session exists here, so there is nothing to end.</summary>
		public static void FederatedSignOut(Uri signOutUrl, Uri replyUrl)
		{
		}
	}
}
