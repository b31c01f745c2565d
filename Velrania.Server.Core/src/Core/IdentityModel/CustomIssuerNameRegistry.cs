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
        private readonly string _name;

        /// <summary>
        /// Register name of certificate issuer to accept token for
        /// </summary>
        /// <param name="name">Name of certificate issuer</param>
        public CustomIssuerNameRegistry(string name)
        {
            _name = name;
        }

        public override string GetIssuerName(SecurityToken securityToken)
        {
            if (((X509SecurityToken) securityToken).Certificate.Issuer == _name)
            {
                return ((X509SecurityToken) securityToken).Certificate.IssuerName.Name;
            }

            return null;
        }
    }
}
