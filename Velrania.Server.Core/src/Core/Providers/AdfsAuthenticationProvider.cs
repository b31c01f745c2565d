/*
 * Signs users in from WS-Federation SAML 2.0 tokens and produces federation metadata for this
 * relying party. Every public entry point first calls Initialize. It lazily loads the
 * relying-party and STS certificates and the audience URI, then builds the token handlers, plus
 * the HTTP module when needed. These cached fields are shared by all later calls. A token is read
 * either from a posted SAML document or from the current HTTP request. It is validated into claims
 * and reduced to its UPN claim. It is accepted only if a user with that username exists in the
 * document store, after which the lockout check runs.
 */
using Velrania.Server.Core.Util;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Protocols.WSFederation.Metadata;
using Microsoft.IdentityModel.Tokens;
using SecurityTokenHandlerCollection = Microsoft.IdentityModel.Tokens.SecurityTokenHandlerCollection;
using SecurityTokenHandlerConfiguration = Microsoft.IdentityModel.Tokens.SecurityTokenHandlerConfiguration;
using Saml2SecurityToken = Microsoft.IdentityModel.Tokens.Saml2.Saml2SecurityToken;
using ServiceConfiguration = Microsoft.IdentityModel.Configuration.ServiceConfiguration;
using Microsoft.IdentityModel.Tokens.Saml2;
using Microsoft.IdentityModel.Web;
using Raven.Client;
using Raven.Client.UniqueConstraints;
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Xml;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.Providers
{
    public class AdfsAuthenticationProvider : IAuthenticationProvider
    {
        private readonly IDocumentStore _store;
        private readonly IAdministrationService _admin;
        /// <summary>
        /// Built on first use by Initialize and reused afterward; null until then.
        /// </summary>
        private WSFederationAuthenticationModule _httpmodule;
        private X509Certificate2 _rpcert;
        private SecurityTokenHandlerCollection _handlers;
        private X509Certificate2 _stscert;
        private string _realm;

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public AdfsAuthenticationProvider(IDocumentStore store, IAdministrationService admin)
        {
            _store = store;
            _admin = admin;
        }

        /// <summary>
        /// Each value is loaded only while it is still null, so a failed load is tried again on the
        /// next call, and a missing certificate or setting throws ApplicationException. Passing
        /// true also builds the WS-Federation module used to read tokens from a request. The
        /// handler collection is always built, because every path validates through it.
        /// </summary>
        private void Initialize(bool http)
        {
            // load the rp certificate
            _rpcert = _rpcert ?? _admin.LoadCertificate("user/1", CertificatePurpose.AdfsRP);
            if (_rpcert == null) throw new ApplicationException("Cannot load resource partner certificate.");
            // load the sts certificate
            _stscert = _stscert ?? _admin.LoadCertificate("user/1", CertificatePurpose.AdfsSTS);
            if (_stscert == null) throw new ApplicationException("Cannot load security token service certificate.");

            _realm = _realm ?? _admin.GetSetting("user/1", "adfs_audience_uri");
            if (_realm == null) throw new ApplicationException("Audience uri not configured.");

            if (http && _httpmodule == null)
            {
                // The relying-party certificate becomes the resolver's key, so encrypted
                // assertions addressed to this party can be decrypted.
                List<SecurityToken> rpTokens = new List<SecurityToken> { new X509SecurityToken(_rpcert) };
                SecurityTokenResolver rpResolver = SecurityTokenResolver.CreateDefaultSecurityTokenResolver(rpTokens.AsReadOnly(), false);

                _httpmodule = new WSFederationAuthenticationModule();
                _httpmodule.ServiceConfiguration = new ServiceConfiguration();
                // Rejects tokens for any audience other than the configured realm, requires peer
                // or chain trust for certificates, and builds the issuer name registry from the
                // STS certificate's thumbprint.
                _httpmodule.ServiceConfiguration.AudienceRestriction.AllowedAudienceUris.Add(new Uri(this._realm));
                _httpmodule.ServiceConfiguration.CertificateValidator =
                    X509CertificateValidator.PeerOrChainTrust;
                _httpmodule.ServiceConfiguration.ServiceTokenResolver = rpResolver;
                _httpmodule.ServiceConfiguration.IssuerNameRegistry =
                    new Velrania.Server.Core.IdentityModel.CustomIssuerNameRegistry(_stscert.Thumbprint);
            }

            if (_handlers == null)
            {
                List<SecurityToken> rpTokens = new List<SecurityToken> { new X509SecurityToken(_rpcert) };
                SecurityTokenResolver rpResolver = SecurityTokenResolver.CreateDefaultSecurityTokenResolver(rpTokens.AsReadOnly(), false);

                SecurityTokenHandlerConfiguration tokenConfig = new SecurityTokenHandlerConfiguration();
                tokenConfig.AudienceRestriction.AllowedAudienceUris.Add(new Uri(this._realm));
                tokenConfig.CertificateValidator = X509CertificateValidator.PeerOrChainTrust;
                tokenConfig.ServiceTokenResolver = rpResolver;
                tokenConfig.IssuerNameRegistry =
                    new Velrania.Server.Core.IdentityModel.CustomIssuerNameRegistry(_stscert.Thumbprint);

                // Uses the same settings as the module, so both reading paths validate the same
                // way.
                _handlers = SecurityTokenHandlerCollection.CreateDefaultSecurityTokenHandlerCollection(tokenConfig);
            }
        }


        /// <summary>
        /// The incoming username and password are not used. username is cleared and set to the UPN
        /// only once the user is found. Any failure, such as null saml, an invalid token or an
        /// unknown user, is logged and returns false instead of throwing. An exception from
        /// CheckAccountLockout is caught in the same way and returns false, but username stays set.
        /// </summary>
        public bool Authenticate(ref string username, SecureString password, string sid = null, XmlDocument saml = null)
        {
            username = null;
            try
            {
                // Passing false skips the HTTP module, which this path does not need.
                Initialize(false);

                SecurityToken token = GetSecurityToken(saml);
                if (token == null)
                    throw new ApplicationException("Could not get security token from saml.");

                var upn = ParseAssertion(token);
                if (upn == null)
                    throw new ApplicationException("Could not parse upn from assertion.");

                // check if the user exists
                if (UserExists(upn))
                {
                    username = upn;
                    AuthenticationUtil.CheckAccountLockout(_store, username);
                    return true;
                }
                else
                {
                    _logger.Warn("User {0} does not exist.", upn);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Cannot authenticate.", ex);
            }

            return false;
        }

        /// <summary>
        /// Same flow as Authenticate, but reads the token from the current request through the
        /// WS-Federation module. On success it replaces HttpContext.Current.User with a role-less
        /// principal named by the UPN.
        /// </summary>
        public bool AuthenticateHttpContext(ref string username)
        {
            username = null;
            try
            {
                Initialize(true);

                SecurityToken token = GetSecurityToken(HttpContext.Current);
                if (token == null)
                    throw new ApplicationException("Could not get security token from saml.");

                var upn = ParseAssertion(token);
                if (upn == null)
                    throw new ApplicationException("Could not parse upn from assertion.");

                // check if the user exists
                if (UserExists(upn))
                {
                    username = upn;
                    
                    AuthenticationUtil.CheckAccountLockout(_store, username);

                    // Runs after the lockout check, so if the check throws, the current principal
                    // is left unchanged.
                    HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(username), null);

                    return true;
                }
                else
                {
                    _logger.Warn("User {0} does not exist.", upn);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Cannot authenticate.", ex);
            }

            return false;
        }

        /// <summary>
        /// Request-based sign-in is not offered by this provider; both overloads always throw
        /// NotSupportedException.
        /// </summary>
        public bool AuthenticateHttpRequest(ref string username, HttpRequestBase request)
        {
            throw new NotSupportedException();
        }

        public bool AuthenticateHttpRequest(ref string username, System.Net.HttpListenerRequest request)
        {
            throw new NotSupportedException();
        }

        private bool UserExists(string username)
        {
            using (var session = _store.OpenSession())
            {
                // Looks the user up through the unique constraint on Username, so the UPN must
                // match a stored username under that constraint.
                var user = session.LoadByUniqueConstraint<User>(x => x.Username, username);

                return user != null;
            }
        }

        private string ParseAssertion(SecurityToken token)
        {
            // ValidateToken checks audience, certificate trust and issuer, and throws on failure;
            // the public callers catch that.
            var claims = ValidateSecurityToken(token);
            // locate some claims
            if (claims == null)
                throw new ApplicationException("Could not validate any claims in the security token.");

            var upn = GetUpnFromClaims(claims);
            if (upn == null)
                throw new ApplicationException("Could not locate the UPN claim.");

            return upn;
        }

        private string GetUpnFromClaims(ClaimsIdentityCollection claims)
        {
            // Only the first identity is examined. Returns null when there is no identity or it
            // has no UPN claim.
            var ci = claims.FirstOrDefault();
            if (ci == null)
                return null;

            var claim = ci.Claims
                .Where(x => x.ClaimType == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn")
                .FirstOrDefault();
            if (claim == null)
                return null;

            return claim.Value;
        }

        private ClaimsIdentityCollection ValidateSecurityToken(System.IdentityModel.Tokens.SecurityToken token)
        {
            ClaimsIdentityCollection claims = null;

            claims = _handlers.ValidateToken((System.IdentityModel.Tokens.SecurityToken)token);

            return claims;
        }

        private SecurityToken GetSecurityToken(XmlDocument saml)
        {
            SecurityToken token = null;

            try
            {
                // Reads the document again through its OuterXml so a fresh XmlReader can scan for
                // the first EncryptedAssertion in the SAML 2.0 namespace. A document without one
                // returns null. A null saml or an unreadable token is logged and also returns
                // null.
                using (var readerStream = new System.IO.StringReader(saml.OuterXml))
                using (var reader = XmlReader.Create(readerStream))
                {

                    //find the right start
                    if (reader.ReadToFollowing("EncryptedAssertion", "urn:oasis:names:tc:SAML:2.0:assertion"))
                    {
                        // The handler collection decrypts with the relying-party certificate. The
                        // cast throws if the result is another token type, and the catch turns
                        // that into null.
                        token = (Saml2SecurityToken)_handlers.ReadToken(reader.ReadSubtree());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting security token", ex);
            }

            return token;
        }

        private SecurityToken GetSecurityToken(HttpContext context)
        {
            SecurityToken token = null;

            try
            {
                // Exceptions from reading the request are logged and give a null token.
                token = _httpmodule.GetSecurityToken(HttpContext.Current.Request);
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting security token", ex);
            }
            return token;
        }


        /// <summary>
        /// Describes this party: the realm as entity id, a required UPN claim, the relying-party
        /// certificate as encryption key, SAML 2.0 support and two passive sign-in endpoints. The
        /// endpoint paths are appended to baseuri directly, so baseuri needs a trailing slash to
        /// yield, for example, a path ending in /viewer/adfslogin.
        /// </summary>
        public string GenerateMetadata(Uri baseuri)
        {
            // Throws if a certificate or the realm is missing; unlike the authenticate methods,
            // this exception reaches the caller.
            Initialize(false);

            EntityDescriptor metadata = new EntityDescriptor();
            metadata.EntityId = new EntityId(_realm);

            ApplicationServiceDescriptor asd = new ApplicationServiceDescriptor();
            var sc = Microsoft.IdentityModel.Web.FederatedAuthentication.ServiceConfiguration;
            // Also assigns the certificate to the process-wide federated ServiceConfiguration, an
            // effect beyond the returned string.
            sc.ServiceCertificate = _rpcert;

            var dc = new Microsoft.IdentityModel.Protocols.WSIdentity.DisplayClaim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn");
            dc.Optional = false;
            asd.ClaimTypesRequested.Add(dc);

            KeyDescriptor descriptor = GetEncryptingKeyDescriptor(_rpcert);
            asd.Keys.Add(descriptor);

            asd.ProtocolsSupported.Add(new Uri("urn:oasis:names:tc:SAML:2.0:assertion"));
            asd.PassiveRequestorEndpoints.Add(new EndpointAddress(new Uri(string.Format("{0}viewer/adfslogin", baseuri))));
            asd.PassiveRequestorEndpoints.Add(new EndpointAddress(new Uri(string.Format("{0}cp/account/adfslogin", baseuri))));
            asd.TargetScopes.Add(new EndpointAddress(new Uri(_realm)));

            metadata.RoleDescriptors.Add(asd);

            string content = CreateMetadataString(metadata);

            return content;
        }

        /// <summary>
        /// Gets the encrypting key display meta data document.
        /// </summary>
        /// <param name="cert">X509 certificate.</param>
        /// <returns>Encryption Key Descriptor</returns>
        private static KeyDescriptor GetEncryptingKeyDescriptor(X509Certificate2 cert)
        {
            var x509Stoken = new X509SecurityToken(cert);
            // The raw-data clause embeds the whole certificate in the key info, and Use marks the
            // key for encryption.
            var x509KeyIdentifierClause = x509Stoken.CreateKeyIdentifierClause<X509RawDataKeyIdentifierClause>();
            KeyDescriptor keyDescriptor =
                new KeyDescriptor(
                    new SecurityKeyIdentifier(
                        new SecurityKeyIdentifierClause[] { x509KeyIdentifierClause }));
            keyDescriptor.Use = KeyType.Encryption;
            return keyDescriptor;
        }

        /// <summary>
        /// Create string from metadata in order to output it
        /// </summary>
        /// <param name="metadata">Metadata object.</param>
        /// <returns>Metadata string.</returns>
        private static string CreateMetadataString(EntityDescriptor metadata)
        {
            MetadataSerializer serializer = new MetadataSerializer();
            string metadataString = null;

            using (MemoryStream stream = new MemoryStream())
            {
                // The whole buffer is decoded as UTF-8; ASCIIEncoding.UTF8 resolves to the
                // inherited Encoding.UTF8.
                serializer.WriteMetadata(stream, metadata);

                stream.Seek(0, SeekOrigin.Begin);
                metadataString = ASCIIEncoding.UTF8.GetString(stream.ToArray());
            }

            return metadataString;
        }
    }

}
