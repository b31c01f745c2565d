using System.IdentityModel.Tokens;
using Microsoft.IdentityModel.Tokens;
using IssuerNameRegistry = Microsoft.IdentityModel.Tokens.IssuerNameRegistry;

namespace Velrania.Server.Core.IdentityModel
{
    /// <summary>
    /// Custom token validation when using non-PKI signing certificate
    /// </summary>
    class CustomIssuerNameRegistry : IssuerNameRegistry
    {
        private readonly string _thumbprint;

        /// <summary>
        /// Register thumbprint of signing certificate to accept token for
        /// </summary>
        /// <param name="thumbprint">Thumbprint of signing certificate</param>
        public CustomIssuerNameRegistry(string thumbprint)
        {
            _thumbprint = thumbprint;
        }

        public override string GetIssuerName(SecurityToken securityToken)
        {
            if (((X509SecurityToken) securityToken).Certificate.Thumbprint == _thumbprint)
            {
                return ((X509SecurityToken) securityToken).Certificate.IssuerName.Name;
            }

            return null;
        }
    }
}
