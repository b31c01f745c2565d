// Stand-in for Windows Identity Foundation 3.5 (claims, token handlers, configuration): no ADFS token service is
// reachable here, so the handlers read and validate no token and no claims identity is ever produced.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Selectors;

namespace Microsoft.IdentityModel.Claims
{
	public class Claim
	{
		public Claim(string claimType, string value)
		{
			ClaimType = claimType;
			Value = value;
		}

		public string ClaimType { get; private set; }
		public string Value { get; private set; }
	}

	public interface IClaimsIdentity : System.Security.Principal.IIdentity
	{
		IList<Claim> Claims { get; }
	}

	public class ClaimsIdentityCollection : Collection<IClaimsIdentity>
	{
	}
}

namespace Microsoft.IdentityModel.Selectors
{
	/// <summary>The answer of every token read or validation: there is no federation service behind this stand-in.</summary>
	internal static class NoTokenService
	{
		internal static SecurityTokenException Refuse()
		{
			return new SecurityTokenException("No federation token service is available: tokens are not read or validated, and nobody is signed in.");
		}
	}
}

namespace Microsoft.IdentityModel.Tokens
{
	public class AudienceRestriction
	{
		readonly Collection<Uri> allowedAudienceUris = new Collection<Uri>();

		public Collection<Uri> AllowedAudienceUris
		{
			get { return allowedAudienceUris; }
		}
	}

	public abstract class IssuerNameRegistry
	{
		public abstract string GetIssuerName(SecurityToken securityToken);
	}

	public class SecurityTokenHandlerConfiguration
	{
		readonly AudienceRestriction audienceRestriction = new AudienceRestriction();

		public AudienceRestriction AudienceRestriction
		{
			get { return audienceRestriction; }
		}

		public X509CertificateValidator CertificateValidator { get; set; }
		public SecurityTokenResolver ServiceTokenResolver { get; set; }
		public IssuerNameRegistry IssuerNameRegistry { get; set; }
	}

	public class SecurityTokenHandlerCollection
	{
		SecurityTokenHandlerCollection(SecurityTokenHandlerConfiguration configuration)
		{
			Configuration = configuration;
		}

		public SecurityTokenHandlerConfiguration Configuration { get; private set; }

		public static SecurityTokenHandlerCollection CreateDefaultSecurityTokenHandlerCollection(SecurityTokenHandlerConfiguration configuration)
		{
			// WIF fills the collection it returns with its default token handlers, such as SAML
			// 1.1, SAML 2.0 and X.509, all sharing this configuration. This stub holds no handler
			// and keeps only the configuration.
			return new SecurityTokenHandlerCollection(configuration);
		}

		public SecurityToken ReadToken(XmlReader reader)
		{
			throw NoTokenService.Refuse();
		}

		public ClaimsIdentityCollection ValidateToken(SecurityToken token)
		{
			throw NoTokenService.Refuse();
		}
	}
}

namespace Microsoft.IdentityModel.Tokens.Saml2
{
	/// <summary>No SAML 2.0 token is ever read here, so none is created.</summary>
	public abstract class Saml2SecurityToken : SecurityToken
	{
		internal Saml2SecurityToken()
		{
		}
	}
}

namespace Microsoft.IdentityModel.Configuration
{
	public class ServiceConfiguration : Microsoft.IdentityModel.Tokens.SecurityTokenHandlerConfiguration
	{
		public X509Certificate2 ServiceCertificate { get; set; }
	}
}
